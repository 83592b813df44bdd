using System;
using Godot;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// The dock's input bar: a resizing text area, a compass mark, and the send button.
/// Enter submits; Shift+Enter breaks a line. The send button is the gold-outlined square —
/// the prototype's ↵ key, now the way in. Busy mode swaps the arrow for a dimmed hourglass.
/// </summary>
[GlobalClass]
public partial class Composer : PanelContainer
{
    private readonly ComposerInput _input;
    private readonly Button _send;
    private readonly Icon _sendIcon;
    private bool _busy;

    /// <summary>Fires with the text when the player submits it. The game decides what to say.</summary>
    public event Action<string>? Submitted;

    public Composer()
    {
        ThemeTypeVariation = "Composer";
        CustomMinimumSize = new Vector2(0, Tokens.ComposerHeight);
        MouseFilter = MouseFilterEnum.Stop;

        _input = new ComposerInput { PlaceholderText = UiStrings.DefaultPrompt };
        // The Enter key and the send button both go through Send, so both follow the same busy and
        // empty-text rules.
        _input.SubmitRequested += Send;

        _sendIcon = new Icon("arrow-return", 28, Tokens.Gold, 0.9f);
        // The button never takes focus, so clicking it leaves the caret in the text area.
        _send = new Button
        {
            CustomMinimumSize = new Vector2(60, 54),
            TooltipText = UiStrings.SendTooltip,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            FocusMode = FocusModeEnum.None,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        var normal = ThemeFactory.Flat(Tokens.SubmitBg, Tokens.RadiusButton, Tokens.SubmitBorder);
        var hover = ThemeFactory.Flat(Tokens.ActiveBg, Tokens.RadiusButton, Tokens.GoldDim);
        _send.AddThemeStyleboxOverride("normal", normal);
        _send.AddThemeStyleboxOverride("hover", hover);
        _send.AddThemeStyleboxOverride("pressed", hover);
        _send.AddThemeStyleboxOverride("disabled", normal);
        _send.AddChild(Ui.Centered(_sendIcon));
        _send.Pressed += Send;

        var row = Ui.Row(22,
            new Icon("compass", 40, Tokens.Gold, 0.8f),
            new Hairline(vertical: true, Tokens.ComposerDivider, length: 42),
            _input,
            _send);
        row.Alignment = BoxContainer.AlignmentMode.Center;
        AddChild(row);
    }

    /// <summary>The faint example prompt at rest.</summary>
    public string Placeholder
    {
        get => _input.PlaceholderText;
        set => _input.PlaceholderText = value;
    }

    /// <summary>
    /// Busy locks out new submissions and swaps the send arrow for the quiet hourglass.
    /// </summary>
    public bool Busy
    {
        get => _busy;
        set
        {
            // Setting the same value again does nothing, which avoids reloading the icon.
            if (_busy == value) return;
            _busy = value;
            _sendIcon.SetIcon(value ? "hourglass" : "arrow-return");
            // The 0.9 alpha at rest matches the alpha the icon is built with in the constructor.
            _sendIcon.Modulate = Tokens.Gold with { A = value ? 0.5f : 0.9f };
            _send.TooltipText = value ? UiStrings.BusyTooltip : UiStrings.SendTooltip;
        }
    }

    public void RefreshLocale()
    {
        // Only the tooltip depends on the locale here. The placeholder keeps whatever was last
        // assigned to it.
        _send.TooltipText = _busy ? UiStrings.BusyTooltip : UiStrings.SendTooltip;
    }

    public void FocusInput() => _input.GrabFocus();
    public bool InputHasFocus => _input.HasFocus();

    /// <summary>Puts a phrase in the input at the caret without submitting (hints, card links).</summary>
    public void Type(string text)
    {
        // Focus comes first so the caret belongs to the input before the text is inserted.
        _input.GrabFocus();
        _input.InsertTextAtCaret(text);
    }

    public void Send()
    {
        var text = _input.Text.Trim();
        // Text made only of whitespace is ignored. While busy, the typed text stays in the input
        // rather than being lost.
        if (_busy || text.Length == 0) return;
        // The field is cleared before Submitted fires, so a handler that sets Busy or calls Type
        // starts from an empty input.
        _input.Text = "";
        Submitted?.Invoke(text);
    }
}
