using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// The far-left icon rail. Icons only — the tooltip (and the screen name) carries the label —
/// with the current screen marked by a gold underline. Built from <see cref="ScreenCatalog"/>,
/// so adding a screen there is all it takes to give it a button.
/// </summary>
[GlobalClass]
public partial class NavBar : HBoxContainer
{
    public event Action<string>? Selected;

    private readonly Dictionary<string, IconButton> _buttons = new();

    public NavBar()
    {
        AddThemeConstantOverride("separation", 0);
        Alignment = AlignmentMode.End;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Pass;
        // Buttons are built once, here, in catalog order; RefreshLabels only retitles them, so the
        // set of buttons is fixed for this bar's lifetime.
        foreach (var entry in ScreenCatalog.InNav().ToList())
        {
            // The hint appears only for a positive Hotkey: Hotkey 3 gives "  (⌘3)" on macOS and "
            // (Ctrl+3)" elsewhere.
            string hotkeyHint = entry.Hotkey > 0 ? $"  ({(OS.GetName() == "macOS" ? "⌘" : "Ctrl+")}{entry.Hotkey})" : "";
            var button = new IconButton(entry.Icon, entry.Title + hotkeyHint) { SizeFlagsVertical = SizeFlags.Fill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            // Each iteration has its own entry, so every button reports its own screen id.
            button.Pressed += () => Selected?.Invoke(entry.Id);
            _buttons[entry.Id] = button;
            AddChild(button);
        }
    }

    /// <summary>Refresh tooltip text after a language switch.</summary>
    public void RefreshLabels()
    {
        foreach (var entry in ScreenCatalog.InNav())
        {
            // Entries without a button built in the constructor are skipped rather than added.
            if (_buttons.TryGetValue(entry.Id, out var button))
            {
                string hotkeyHint = entry.Hotkey > 0 ? $"  ({(OS.GetName() == "macOS" ? "⌘" : "Ctrl+")}{entry.Hotkey})" : "";
                button.TooltipText = entry.Title + hotkeyHint;
            }
        }
    }

    public void SetActive(string id)
    {
        // At most one button ends up active; an unknown id clears them all.
        foreach (var (screenId, button) in _buttons)
            button.Active = screenId == id;
    }

    public void SetMarked(string id, bool marked)
    {
        // An unknown id is ignored.
        if (_buttons.TryGetValue(id, out var button))
            button.Marked = marked;
    }
}
