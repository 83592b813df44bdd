/*
 * Checks the Create screen: a recipe note with one held and one missing ingredient shows both, a
 * blank idea plays nothing, a written idea plays a turn and clears the field, and a recipe card's
 * button plays its own player line.
 */
using Godot;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Story;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.Tests;

public class CreateTests
{
    [Fact]
    public void Try_it_plays_an_idea_but_not_an_empty_one_and_a_recipe_is_tried_from_its_card()
    {
        using var game = new RunningGame();
        var journal = GameRoot.Instance.Session.World.Journal.Entries;
        GameRoot.Instance.ApplyPlayerChange(new WriteNote
        {
            Title = "Pitch torch", Text = "Rag, tar and a stick.", Category = NoteCategory.Recipe, Ingredients = ["Fish knife", "tar"],
        });
        AppShell.Instance.Open("create");
        game.Settle();
        var screen = AppShell.Instance.Host.Current!;
        // The line splits the recipe's ingredients by whether the player holds them, keeping the
        // order of the note.
        Assert.Contains("Have: Fish knife · Missing: tar", game.Shown(screen));
        var idea = game.All<LineEdit>(screen).Single();

        // Whitespace alone counts as empty: the screen stays open and no player entry reaches the
        // journal.
        idea.Text = "  ";
        game.Press(screen, UiStrings.TryItBtn);
        Assert.Equal("create", AppShell.Instance.Host.CurrentId);
        Assert.DoesNotContain(journal, e => e.Kind == EntryKind.Player);

        idea.Text = "a fishing net";
        game.Press(screen, UiStrings.TryItBtn);
        Assert.Equal("story", AppShell.Instance.Host.CurrentId);
        Assert.Equal("", idea.Text);
        // The idea is wrapped into a player line, so it is the second-to-last entry and the
        // narration that answers it is the last.
        Assert.Equal("I try to make a fishing net using what I have.", journal[^2].Text);
        Assert.Equal(EntryKind.Narration, journal[^1].Kind);

        AppShell.Instance.Open("create");
        game.Settle();
        // The earlier screen reference is pressed again, so this relies on the host showing the
        // same node when Create is reopened.
        game.Press(screen, UiStrings.TryToMakeIt);
        Assert.Equal("story", AppShell.Instance.Host.CurrentId);
        Assert.Equal("I try to make Pitch torch, the way my notes say.", journal[^2].Text);
        Assert.Equal(EntryKind.Player, journal[^2].Kind);
    }
}
