/*
 * Describes each screen as an id, icon, hotkey and factory, and lists them in a fixed catalog that
 * ScreenHost uses to build and open screens. Looking up an unknown id falls back to the first
 * entry.
 */
using System.Collections.Generic;
using System.Linq;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Screens;

namespace Lorrotia.Game.UI.Shell;

/// <summary>
/// One screen in the navbar and the ScreenHost: a stable id, its nav icon, its
/// number hotkey, and how to build it.
/// </summary>
public sealed record ScreenEntry(string Id, string Icon, int Hotkey,
    System.Func<GameScreen> Create, bool InNav = true) {
    /// <summary>
    /// Computed on each read rather than stored, so it reflects whatever UiStrings returns at that
    /// moment.
    /// </summary>
    public string Title => UiStrings.ScreenTitle(Id);
    public string Caption => UiStrings.ScreenCaption(Id);
}

public static class ScreenCatalog {
    public const string Story     = "story";
    public const string Inventory = "inventory";
    public const string People    = "people";
    public const string Places    = "places";
    public const string Notes     = "notes";
    public const string Create    = "create";
    public const string World     = "world";
    public const string Settings  = "settings";

    /// <summary>The navbar order. Hotkeys 1-8 are part of this contract.</summary>
    public static System.Collections.Generic.IReadOnlyList<ScreenEntry> All { get; } = [
        new("story",     "journal",   1, () => new StoryScreen()),
        new("inventory", "inventory", 2, () => new InventoryScreen()),
        new("people",    "people",    3, () => new PeopleScreen()),
        new("places",    "places",    4, () => new PlacesScreen()),
        new("notes",     "notes",     5, () => new NotesScreen()),
        new("create",    "create",    6, () => new CreateScreen()),
        new("world",     "compass",   7, () => new ChronicleScreen()),
        new("settings",  "settings",  8, () => new SettingsScreen()),
    ];

    /// <summary>
    /// A linear search over All; a missing id such as "" yields All[0], the story entry.
    /// </summary>
    public static ScreenEntry Get(string id) =>
        All.FirstOrDefault(s => s.Id == id) ?? All[0];

    /// <summary>
    /// Every entry in All keeps the default InNav = true, so this yields all eight.
    /// </summary>
    public static IEnumerable<ScreenEntry> InNav() => All.Where(s => s.InNav);
}
