/*
 * Puts toggle buttons in one shared ButtonGroup so that at most one is pressed. Add appends a
 * choice and returns this for chaining. A user press stores Value and raises Changed. Select
 * presses a choice from code without raising Changed.
 */
using System;
using Godot;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// Mutually-exclusive toggle buttons; picking one raises Changed with its value.
/// </summary>
[GlobalClass]
public partial class Segmented : HBoxContainer
{
    public event Action<string> Changed;
    public string Value { get; private set; } = "";

    private readonly ButtonGroup _group = new();
    private readonly System.Collections.Generic.Dictionary<string, Button> _choices = new();

    public Segmented()
    {
        AddThemeConstantOverride("separation", 6);
    }

    public Segmented Add(string value, string label, bool enabled = true, string tooltip = null)
    {
        var button = new Button { Text = label, ThemeTypeVariation = "Tab" };
        button.ToggleMode = true;
        button.ButtonGroup = _group;
        button.Disabled = !enabled;
        button.TooltipText = tooltip ?? "";
        button.MouseDefaultCursorShape = enabled ? Control.CursorShape.PointingHand : Control.CursorShape.Forbidden;
        // The button the group releases also fires Toggled with false, and that call is ignored.
        button.Toggled += (on) => { if (on) { Value = value; Changed?.Invoke(value); } };
        // A repeated value overwrites this entry, so Select reaches only the newest button.
        _choices[value] = button;
        AddChild(button);
        return this;
    }

    public Segmented Select(string value)
    {
        // An unknown value leaves all buttons and Value unchanged.
        if (_choices.TryGetValue(value, out var button))
        {
            foreach (var choice in _choices.Values) choice.SetPressedNoSignal(choice == button);
            Value = value;
        }
        return this;
    }
}
