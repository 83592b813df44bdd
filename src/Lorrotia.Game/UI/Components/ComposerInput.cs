using System;
using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// The composer's text area: a TextEdit that grows with its content up to a cap, then scrolls —
/// Enter submits the line (Shift+Enter breaks one). TextEdit, not LineEdit, because a LineEdit
/// never wraps — long text scrolls behind its single row, so half the words are out of view.
/// </summary>
[GlobalClass]
public partial class ComposerInput : TextEdit
{
    public const int MaxLines = 4;

    /// <summary>The player pressed Enter (submit).</summary>
    public event Action? SubmitRequested;

    public ComposerInput()
    {
        ThemeTypeVariation = "ComposerInput";
        WrapMode = LineWrappingMode.Boundary;
        AutowrapMode = TextServer.AutowrapMode.WordSmart;
        ScrollFitContentHeight = true;     // grows one row per wrapped line
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        CaretBlink = true;
        CaretType = CaretTypeEnum.Line;
        HighlightCurrentLine = false;
        DrawTabs = false;
        ContextMenuEnabled = true;
        TextChanged += Fit;
    }

    /// <summary>
    /// Enter submits; a held key's repeats don't submit again.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventKey { Pressed: true, Echo: false } key
            && key.Keycode is Key.Enter or Key.KpEnter
            && !key.ShiftPressed)
        {
            // Accepting the event keeps TextEdit from also inserting a newline; Shift+Enter is
            // left to it.
            AcceptEvent();
            SubmitRequested?.Invoke();
        }
    }

    /// <summary>Counts the wrapped rows the text displays and sizes the field to them, up to the cap.</summary>
    private void Fit()
    {
        var rows = 0;
        // Each logical line takes its wrap count plus its own row; one line wrapped twice counts
        // as three rows.
        for (var i = 0; i < GetLineCount(); i++)
            rows += GetLineWrapCount(i) + 1;

        // Past the cap, fit-to-content is switched off so the field stops growing and scrolls
        // inside a fixed height instead.
        ScrollFitContentHeight = rows <= MaxLines;    // scroll inside once past the cap
        CustomMinimumSize = rows > MaxLines
            ? new Vector2(0, GetLineHeight() * MaxLines + 16)
            : Vector2.Zero;
    }
}
