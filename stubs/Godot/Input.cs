// Stands in for the Godot engine's C# API (GodotSharp 4.4): input events, keys and the built-in ui_* actions.
namespace Godot;

public partial class InputEvent : Resource
{
    /// <summary>The engine's default input map for the ui_* actions the game and the controls use.</summary>
    private static readonly Dictionary<string, Key[]> Actions = new()
    {
        ["ui_accept"] = [Key.Enter, Key.KpEnter, Key.Space],
        ["ui_cancel"] = [Key.Escape],
        ["ui_text_submit"] = [Key.Enter, Key.KpEnter],
    };

    /// <summary>
    /// Only key events and the three ui_* actions above can match, so any other action gives false
    /// here. Godot also matches mouse and joypad events, and it reports an error for an action that
    /// is not in the input map.
    /// </summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        this is InputEventKey { Pressed: true } key
        && (allowEcho || !key.Echo)
        && Actions.TryGetValue(action, out var keys) && keys.Contains(key.Keycode)
        && (!exactMatch || !(key.ShiftPressed || key.CtrlPressed || key.AltPressed || key.MetaPressed));
}

public partial class InputEventFromWindow : InputEvent { }

public partial class InputEventWithModifiers : InputEventFromWindow
{
    public bool AltPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool MetaPressed { get; set; }
    public bool ShiftPressed { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public Key Keycode { get; set; }
    public long Unicode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }

    /// <summary>The character a text field inserts for this key, if any.</summary>
    internal string Typed() =>
        Unicode >= 0x20 && Unicode != 0x7F && !CtrlPressed && !AltPressed && !MetaPressed ? char.ConvertFromUtf32((int)Unicode) : null;
}

public partial class InputEventMouse : InputEventWithModifiers { }

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public float Factor { get; set; } = 1f;
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }
}

public partial class InputEventGesture : InputEventWithModifiers { }

public partial class InputEventPanGesture : InputEventGesture
{
    public Vector2 Delta { get; set; }
}

public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5 }

public enum Key : long
{
    None = 0, Space = 32,
    Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57,
    A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77,
    N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
    Escape = 4194305, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
}
