/*
 * Starts the game and checks that the opening leaves exactly one system entry. It then types a
 * turn and checks that the journal ends in narration, holds the typed line, and that the story
 * screen's rich text labels show the narration's first paragraph.
 */
using Godot;
using Lorrotia.Core.Story;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Screens;

namespace Lorrotia.Game.Tests;

public class StartTests
{
    [Fact]
    public void The_game_plays_its_opening_and_a_typed_turn_and_the_story_shows_the_narration()
    {
        using var game = new RunningGame();
        var world = GameRoot.Instance.Session.World;
        Assert.Single(world.Journal.Entries, e => e.Kind == EntryKind.System);

        game.Type("I look around");

        var narration = world.Journal.Entries[^1];
        Assert.Equal(EntryKind.Narration, narration.Kind);
        Assert.Contains(world.Journal.Entries, e => e is { Kind: EntryKind.Player, Text: "I look around" });
        var story = game.All<StoryScreen>().Single();
        string shown = string.Join("\n", game.All<RichTextLabel>(story).Select(l => l.Text));
        // Only the text before the first blank line is compared, so the check does not depend on
        // how later paragraphs are split across labels.
        Assert.Contains(narration.Text.Split("\n\n")[0], shown);
    }
}
