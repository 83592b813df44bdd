/*
 * Checks the People screen's sections: a person moved to the player's place and met in a turn, one
 * met and then moved away, and one only heard of must each appear under their own heading, in that
 * order.
 */
using Lorrotia.Core.Changes;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.Tests;

public class PeopleTests
{
    [Fact]
    public void People_here_met_and_heard_of_are_carded_in_their_sections()
    {
        using var game = new RunningGame();
        var root = GameRoot.Instance;
        // The turn played right after the move is what puts this person among the known people.
        root.ApplyPlayerChange(new MoveCharacter { Character = "maren", Location = "harbor" });
        game.Type("I wave to the woman by the door");
        root.ApplyPlayerChange(new MoveCharacter { Character = "sefa", Location = "drowned_lantern" });
        root.ApplyPlayerChange(new Discover { Character = "ossian" });
        game.Settle();

        AppShell.Instance.Open("people");
        game.Frames(1);
        var shown = game.Shown(AppShell.Instance.Host.Current!);
        var known = root.Session.World.Known;
        Assert.Equal(["maren", "sefa"], known.People.Order());
        Assert.Contains("ossian", known.RumoredPeople);
        var harbor = root.Session.World.Locations["harbor"].Name;
        // The (?s) flag lets each .* run across lines, so the pattern fixes only the order of
        // headings and names, and $ puts the heard-of tag at the very end.
        Assert.Matches($"(?s){UiStrings.SectionHereWithMe}\nMaren Tull\n.*{UiStrings.SectionAcquainted}\nSefa Rook\n.*{UiStrings.LastSeenAt(harbor)}\n"
            + $".*{UiStrings.SectionHeardOf}\nBrother Ossian\n.*{UiStrings.TagHeardOf}$", shown);
    }
}
