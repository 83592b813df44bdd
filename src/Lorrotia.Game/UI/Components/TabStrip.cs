/*
 * Provides a row of toggle tabs that share one ButtonGroup, so pressing one releases the others,
 * with each button kept by id in _tabs. A click runs Toggled into Pick with notify set, which
 * updates Current and raises Selected. Select, from code, presses the button without its signal
 * and updates Current but raises nothing.
 */
using System;
using System.Collections.Generic;
using Godot;
using Theme = Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// The quiet switchboard: flat text tabs, one selected at a time.
/// Click or select in code — it is one switch.
/// </summary>
[GlobalClass]
public partial class TabStrip : VBoxContainer
{
    private readonly HBoxContainer _row;
    /// <summary>
    /// Empty until the first Add.
    /// </summary>
    public string Current { get; private set; } = "";
    public event Action<string> Selected;

    private readonly ButtonGroup _group = new();
    private readonly Dictionary<string, Button> _tabs = new();

    public TabStrip()
    {
        AddThemeConstantOverride("separation", 16);
        _row = Ui.Row(10);
        AddChild(_row);
    }

    public void Add(string id, string label, string icon = null)
    {
        var tab = new Button { Text = label, ThemeTypeVariation = "Tab", ToggleMode = true,
            ButtonGroup = _group, MouseDefaultCursorShape = CursorShape.PointingHand };
        if (icon != null)
        {
            tab.Icon = Theme::Icons.Get(icon);
            tab.ExpandIcon = false;
            tab.AddThemeConstantOverride("icon_max_width", 20);
            tab.AddThemeConstantOverride("h_separation", 10);
        }
        // The release of the previously pressed tab arrives as Toggled(false) and is ignored.
        tab.Toggled += (on) => { if (on) Pick(id, true); };
        // A repeated id replaces the dictionary entry, but the earlier button stays in the row and
        // the group.
        _tabs[id] = tab;
        _row.AddChild(tab);
        // The first tab becomes current silently, with no Selected event.
        if (_tabs.Count == 1) Select(id);
    }

    public void Select(string id)
    {
        // An unknown id changes nothing.
        if (!_tabs.TryGetValue(id, out var tab)) return;
        tab.SetPressedNoSignal(true);
        Pick(id, notify: false);
    }

    public void SetLabel(string id, string label)
    {
        if (_tabs.TryGetValue(id, out var tab)) tab.Text = label;
    }

    private void Pick(string id, bool notify)
    {
        Current = id;
        if (notify) Selected?.Invoke(id);
    }
}
