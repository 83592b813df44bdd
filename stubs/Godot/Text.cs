// Stands in for the Godot engine's C# API (GodotSharp 4.4): labels and text fields, with typing by key events.
namespace Godot;

public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }

public partial class TextServer : RefCounted
{
    public enum AutowrapMode : long { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
    public enum SubpixelPositioning : long { Disabled = 0, Auto = 1, OneHalf = 2, OneQuarter = 3 }
    public enum Direction : long { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }
    public enum Orientation : long { Horizontal = 0, Vertical = 1 }

    [Flags]
    public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8 }
}

public partial class Label : Control
{
    public Label() => MouseFilter = MouseFilterEnum.Ignore;

    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.Off;
    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Left;
}

public partial class RichTextLabel : Control
{
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
    public bool FitContent { get; set; }
    public bool ScrollActive { get; set; } = true;
    public bool SelectionEnabled { get; set; }
    public bool ContextMenuEnabled { get; set; }
}

/// <summary>One line of typing: characters insert, Backspace deletes (TextChanged), Enter submits (TextSubmitted). Setting Text emits nothing.</summary>
public partial class LineEdit : Control
{
    public class SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
        public static readonly StringName TextSubmitted = "text_submitted";
    }

    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    public LineEdit() => FocusMode = FocusModeEnum.All;

    public event TextChangedEventHandler TextChanged;
    public event TextSubmittedEventHandler TextSubmitted;

    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public bool ClearButtonEnabled { get; set; }

    internal override void EngineGuiInput(InputEvent @event)
    {
        if (@event is not InputEventKey { Pressed: true } key) return;
        if (@event.IsActionPressed("ui_text_submit", allowEcho: true))
            EmitSignal(SignalName.TextSubmitted, Text);
        else if (key.Keycode == Key.Backspace && Text.Length > 0)
        {
            Text = Text[..^1];
            EmitSignal(SignalName.TextChanged, Text);
        }
        else if (key.Typed() is { } typed)
        {
            Text += typed;
            EmitSignal(SignalName.TextChanged, Text);
        }
        else return;
        // Only submit, Backspace and printable keys are accepted here; arrows, Delete and
        // shortcuts, which Godot's LineEdit handles, pass on unhandled.
        AcceptEvent();
    }
}

/// <summary>
/// Multi-line typing: characters insert at the caret (kept at the end here), Enter breaks a line,
/// Backspace deletes; an edit emits TextChanged deferred, as the engine does. Setting Text emits nothing.
/// </summary>
public partial class TextEdit : Control
{
    public enum CaretTypeEnum : long { Line = 0, Block = 1 }
    public enum LineWrappingMode : long { None = 0, Boundary = 1 }

    public class SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
    }

    private bool _changePending;

    public TextEdit() => FocusMode = FocusModeEnum.All;

    public event Action TextChanged;

    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public LineWrappingMode WrapMode { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
    public bool ScrollFitContentHeight { get; set; }
    public bool CaretBlink { get; set; }
    public CaretTypeEnum CaretType { get; set; }
    public bool HighlightCurrentLine { get; set; }
    public bool DrawTabs { get; set; }
    public bool ContextMenuEnabled { get; set; } = true;

    public int GetLineCount() => Text.Split('\n').Length;

    /// <summary>How often the line wraps at the control's width (none while it has no width).</summary>
    public int GetLineWrapCount(int line)
    {
        var lines = Text.Split('\n');
        if (WrapMode == LineWrappingMode.None || Size.X <= 0 || line < 0 || line >= lines.Length) return 0;
        // This is a rough count from measured width over control width, not Godot's line breaking
        // at word boundaries, so it can differ from the engine.
        return (int)(Font.Measure(lines[line], ThemeFontSize()).X / Size.X);
    }

    public int GetLineHeight() => (int)MathF.Ceiling(Font.Measure("", ThemeFontSize()).Y) + (ThemeConstant("line_spacing") ?? 4);

    public void InsertTextAtCaret(string text, int caretIndex = -1)
    {
        // caretIndex is ignored and text always goes at the end, where Godot inserts at the given
        // caret's position.
        Text += text;
        Edited();
    }

    internal override void EngineGuiInput(InputEvent @event)
    {
        if (@event is not InputEventKey { Pressed: true } key) return;
        if (key.Keycode is Key.Enter or Key.KpEnter) InsertTextAtCaret("\n");
        else if (key.Keycode == Key.Backspace && Text.Length > 0)
        {
            Text = Text[..^1];
            Edited();
        }
        else if (key.Typed() is { } typed) InsertTextAtCaret(typed);
        else return;
        AcceptEvent();
    }

    private void Edited()
    {
        if (_changePending || !IsInsideTree()) return;
        _changePending = true;
        Loop.Defer(() =>
        {
            _changePending = false;
            if (!Freed) EmitSignal(SignalName.TextChanged);
        });
    }
}
