using System.Collections.Generic;
using System.Linq;
using Lorrotia.Core.Views;
using Lorrotia.Game.UI.Screens;
using Lorrotia.Game.UI.Theme;
using Godot;

namespace Lorrotia.Game.UI.Shell;

/// <summary>
/// Keeps one instance per screen and repaints lazily: a screen stays <see cref="GameScreen.Dirty"/>
/// until it becomes the shown one.
/// </summary>
public partial class ScreenHost : Control {
    /// <summary>Fires when a screen is opened, not while screens repaint.</summary>
    public event System.Action<string>? Opened;

    private readonly Dictionary<string, GameScreen> _screens = new();
    private GameView? _view;

    public string CurrentId { get; private set; } = "";

    public ScreenHost() {
        SizeFlagsVertical   = SizeFlags.ExpandFill;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter         = MouseFilterEnum.Pass;
        ClipContents        = true;
    }

    public GameScreen? Current => _screens.GetValueOrDefault(CurrentId);

    /// <summary>Opens a screen by id; an unknown id opens the story screen.</summary>
    public void Open(string id) {
        var entry = ScreenCatalog.Get(id);
        // Reopening the shown screen does nothing: no fade, no OnShown and no Opened event.
        if (entry.Id == CurrentId) return;

        // Must run before CurrentId changes, because Current is looked up by it.
        Current?.OnHidden();
        if (Current is not null) Current.Visible = false;

        var screen = Get(entry);
        CurrentId = entry.Id;
        screen.Visible = true;
        // Before the first Show there is no view, so the screen opens unpainted and stays Dirty
        // until the next Show.
        if (screen.Dirty && _view is not null) { screen.Render(_view); screen.Dirty = false; }
        Motion.FadeIn(screen, 0.21f);
        screen.OnShown();
        Opened?.Invoke(entry.Id);
    }

    /// <summary>The single reconcile point per commit; background screens repaint lazily.</summary>
    public void Show(GameView view) {
        _view = view;
        // Only screens built so far are visited. Unbuilt ones start Dirty and paint on first Open.
        foreach ((string id, GameScreen screen) in _screens) {
            if (id == CurrentId) {
                screen.Render(view);
                screen.Dirty = false;
            } else {
                screen.Dirty = true;
            }
        }
    }

    /// <summary>
    /// Drops every built screen except the story screen, which is kept and flagged dirty
    /// (and has its locale reset when asked), then reopens the current screen.
    /// </summary>
    public void Reset(bool resetStory = false) {
        // Iterates a copy because entries are removed from the dictionary inside the loop.
        foreach ((string id, GameScreen screen) in _screens.ToList()) {
            if (id != "story") {
                _screens.Remove(id);
                screen.QueueFree();
            } else {
                if (resetStory) (screen as StoryScreen)?.ResetLocale();
                screen.Dirty = true;
            }
        }
        var current = CurrentId;
        // Cleared so Open does not return early on the same id. A non-story current screen was
        // just freed, so Current is null here anyway.
        CurrentId = "";
        // Before any Open, CurrentId is "", which matches no entry, so story opens.
        Open(_screens.ContainsKey(current) || ScreenCatalog.All.Any(s => s.Id == current) ? current : "story");
    }

    public GameScreen Get(string id) => Get(ScreenCatalog.Get(id));

    private GameScreen Get(ScreenEntry entry) {
        if (_screens.TryGetValue(entry.Id, out var existing)) return existing;
        var screen = entry.Create();
        screen.Entry   = entry;
        screen.Name    = entry.Id;
        screen.Visible = false;
        _screens[entry.Id] = screen;
        AddChild(screen);
        return screen;
    }
}
