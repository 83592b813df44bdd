using System;
using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// The reading-list row: hairline separator on top and a transparent
/// background that wakes to <see cref="Tokens.ActiveBg"/> on hover when the
/// row is clickable. An optional icon sits on the left, a column with title,
/// body and meta line in the middle, and an optional tag on the right.
///
/// The row is a PanelContainer with mouse input handled in
/// <see cref="_GuiInput"/>. Once a click handler is attached, the cursor
/// shape becomes "pointing hand" so the row reads as interactive.
/// </summary>
[GlobalClass]
public partial class EntryRow : PanelContainer
{
    private readonly StyleBoxFlat _box;
    private readonly VBoxContainer _words;
    private readonly HBoxContainer _row;
    private Action? _clicked;

    public EntryRow() : this("", "", "", "") { }

    public EntryRow(string title, string body, string tag = "", string meta = "", string? icon = null)
    {
        // Pass lets the row see hover and clicks while unaccepted events still reach its parents.
        MouseFilter = MouseFilterEnum.Pass;

        _box = new StyleBoxFlat
        {
            BgColor = Colors.Transparent,
            BorderColor = Tokens.Line,
            BorderWidthTop = 1,
        };
        _box.ContentMarginTop    = 20;
        _box.ContentMarginBottom = 20;
        _box.ContentMarginLeft   = 4;
        _box.ContentMarginRight  = 4;
        AddThemeStyleboxOverride("panel", _box);

        _words = Ui.Column(6);
        _words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Empty strings add no child, so missing parts leave no blank line or extra 6px gap in the
        // column.
        if (title.Length > 0) _words.AddChild(Ui.Text(title, TextStyle.EntryTitle, true));
        if (body .Length > 0) _words.AddChild(Ui.Prose(body, "NoteText"));
        if (meta .Length > 0) _words.AddChild(Ui.Text(meta, TextStyle.Meta, true));

        _row = Ui.Row(24);
        if (icon is not null)
        {
            _row.AddChild(Ui.Margin(
                new Icon(icon, 30, Tokens.Gold, 0.7f) { SizeFlagsVertical = SizeFlags.ShrinkBegin },
                0, 4, 0, 0));
        }
        _row.AddChild(_words);
        if (tag.Length > 0)
        {
            var t = Ui.Text(tag, TextStyle.Tag, false);
            t.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            _row.AddChild(t);
        }
        AddChild(_row);

        MouseEntered += () =>
        {
            // Hover only tints clickable rows. A handler attached while the pointer is already
            // inside shows the tint only after the pointer re-enters.
            if (_clicked is not null) _box.BgColor = Tokens.ActiveBg with { A = 0.6f };
        };
        MouseExited += () =>
        {
            // This clears the tint unconditionally, which is harmless when none was set.
            _box.BgColor = Colors.Transparent;
        };
    }

    /// <summary>Stack another control inside the inner column under the body line.</summary>
    public EntryRow With(Control extra)
    {
        _words.AddChild(extra);
        return this;
    }

    public event Action? Clicked
    {
        // The pointing-hand cursor is set on subscribe. Removing handlers leaves the cursor shape
        // as it is.
        add    { _clicked += value; MouseDefaultCursorShape = CursorShape.PointingHand; }
        remove { _clicked -= value; }
    }

    public override void _GuiInput(InputEvent e)
    {
        // Without a handler the event is not accepted, so it keeps travelling to parent controls.
        if (_clicked is null) return;
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            // Accept before invoking so the press does not also reach parents. This fires on
            // press, not on release.
            AcceptEvent();
            _clicked();
        }
    }
}
