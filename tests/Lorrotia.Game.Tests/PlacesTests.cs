/*
 * Checks the Places screen: the sketch map hides and shows from its toggle button, and both
 * exploring the uncharted way and going to a discovered place play a turn marked as clicked, with
 * the player line before its narration.
 */
using Godot;
using Lorrotia.Brain.Turns;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Story;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.Tests;

public class PlacesTests
{
    [Fact]
    public void The_sketch_hides_and_shows_and_explore_and_go_to_play_clicked_travel_turns()
    {
        using var game = new RunningGame();
        var session = GameRoot.Instance.Session;
        AppShell.Instance.Open("places");
        game.Settle();
        var screen = AppShell.Instance.Host.Current!;
        var sketch = game.All<SketchMap>(screen).Single();
        Assert.True(sketch.IsVisibleInTree());
        Assert.DoesNotContain("The Drowned Lantern", game.Shown(screen)); // an exit to a place not yet heard of keeps its name hidden

        // The toggle's text changes with the state, so Show is pressed by its new text.
        game.Press(screen, UiStrings.HideSketch);
        Assert.False(sketch.IsVisibleInTree());
        Assert.Contains(UiStrings.ShowSketch, game.Shown(screen));
        game.Press(screen, UiStrings.ShowSketch);
        Assert.True(sketch.IsVisibleInTree());

        // The turn is switched to the story screen and recorded as clicked, not typed.
        game.Press(screen, UiStrings.ExploreUnchartedLabel);
        Assert.Equal("story", AppShell.Instance.Host.CurrentId);
        Assert.Equal(ActionSource.Clicked, session.LastTurn!.Action.Source);
        Assert.Contains(session.World.Journal.Entries, e => e is { Kind: EntryKind.Player, Text: "I follow the uncharted way onward." });

        // Only once the place is discovered does the screen offer a Go to button with its name,
        // and Places is reopened so the change is drawn.
        GameRoot.Instance.ApplyPlayerChange(new Discover { Location = "The Drowned Lantern" });
        AppShell.Instance.Open("places");
        game.Settle();
        game.Press(screen, UiStrings.GoToLabel("The Drowned Lantern"));
        Assert.Equal(ActionSource.Clicked, session.LastTurn!.Action.Source);
        Assert.Equal(EntryKind.Narration, session.World.Journal.Entries[^1].Kind);
        Assert.Equal("I head toward The Drowned Lantern.", session.World.Journal.Entries[^2].Text);
    }
}
