/*
 * Shows a full-screen modal made of a dimmed backdrop that stops input from reaching what lies
 * beneath, with a centered panel holding the title, text, cancel and confirm buttons. A backdrop
 * click, cancel, Esc and confirm all go through Close, which frees the node. Confirm closes first
 * and then runs the stored action.
 */
using System;
using Godot;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// A modal question. Esc or a tap on the blur dismisses it; the confirm button takes focus.
/// </summary>
[GlobalClass]
public partial class ConfirmDialog : Control
{
    private readonly Action _confirm;

    /// <summary>
    /// Passes empty strings and a no-op action, so the fields are always set.
    /// </summary>
    public ConfirmDialog() : this("", "", "", () => { }) { }   // godot bindings only

    public ConfirmDialog(string title, string text, string confirmLabel, Action confirm, string? cancelLabel = null)
    {
        _confirm = confirm;
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        var blur = new ColorRect { Color = Tokens.CanvasDeep with { A = 0.72f }, MouseFilter = MouseFilterEnum.Stop };
        blur.SetAnchorsPreset(LayoutPreset.FullRect);
        // Any pressed mouse button on the backdrop closes the dialog, and clicks stop there rather
        // than reaching controls behind it.
        blur.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true }) Close(); };
        AddChild(blur);

        var box = new PanelContainer { ThemeTypeVariation = "Overlay", CustomMinimumSize = new Vector2(560, 0) };
        // QueueFree defers the removal, so _confirm still runs while the dialog exists.
        var confirmButton = Ui.Button(confirmLabel, "Outline", () => { Close(); _confirm(); });
        var buttons = Ui.Row(18,
            Ui.Spring(),
            Ui.Button(cancelLabel ?? UiStrings.NotNow, "Ghost", Close),
            confirmButton);
        box.AddChild(Ui.Column(14,
            Ui.Text(title, TextStyle.ChapterTitle, wrap: true),
            Ui.Text(text, TextStyle.ReadingMuted, wrap: true),
            Ui.Space(8),
            buttons));

        // Ignore lets clicks outside the box pass through the container to the backdrop, so they
        // dismiss the dialog.
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        center.AddChild(box);
        AddChild(center);

        // The fade and focus wait for Ready because the button must be in the tree before it can
        // take focus.
        Ready += () =>
        {
            Motion.FadeIn(this, 0.21f);
            confirmButton.GrabFocus();
        };
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("ui_cancel", exactMatch: false))
        {
            // Marking Esc handled keeps it from reaching other nodes once the dialog has closed.
            GetViewport().SetInputAsHandled();
            Close();
        }
    }

    private void Close() => QueueFree();
}
