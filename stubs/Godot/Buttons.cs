// Stands in for the Godot engine's C# API (GodotSharp 4.4): buttons and button groups.
namespace Godot;

/// <summary>Pressed and Toggled as the engine raises them; a focused button is pressed by ui_accept (Enter, Space).</summary>
public partial class BaseButton : Control
{
    public class SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
    }

    public delegate void ToggledEventHandler(bool toggledOn);

    private bool _pressed;
    private ButtonGroup _group;

    public BaseButton() => FocusMode = FocusModeEnum.All;

    public event Action Pressed;
    public event ToggledEventHandler Toggled;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    public ButtonGroup ButtonGroup
    {
        get => _group;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            _group?.Buttons.Add(this);
        }
    }

    /// <summary>In toggle mode: pressing one button of a group releases the others (they emit Toggled(false)).</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            var before = _pressed;
            SetPressedNoSignal(value);
            if (_pressed == before) return;
            if (_pressed) UnpressGroup();
            EmitSignal(SignalName.Toggled, _pressed);
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (ToggleMode) _pressed = pressed;
    }

    /// <summary>A click or ui_accept, as the engine handles it: flip (a group keeps one pressed), Toggled, then Pressed.</summary>
    internal void Activate()
    {
        if (Disabled) return;
        if (ToggleMode)
        {
            _pressed = !_pressed;
            UnpressGroup();
            EmitSignal(SignalName.Toggled, _pressed);
        }
        EmitSignal(SignalName.Pressed);
    }

    internal override void EngineGuiInput(InputEvent @event)
    {
        if (!@event.IsActionPressed("ui_accept")) return;
        Activate();
        AcceptEvent();
    }

    private void UnpressGroup()
    {
        if (_group is null) return;
        if (ToggleMode) _pressed = true;
        foreach (var other in _group.Buttons.ToList())
            if (other != this) other.ButtonPressed = false;
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public Texture2D Icon { get; set; }
    public bool Flat { get; set; }
    public bool ExpandIcon { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
}

public partial class ButtonGroup : Resource
{
    internal readonly List<BaseButton> Buttons = new();
}
