/*
 * Checks the Story So Far screen: three chapters are added to the live chronicle and a turn is
 * played, then the screen must list one contents button per chapter with its numeral and one card
 * per title, and pressing a contents entry must scroll its card to 24 pixels below the top of the
 * scroll area.
 */
using Godot;
using Lorrotia.Core.Story;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.Tests;

public class ChronicleTests
{
    [Fact]
    public void The_story_so_far_lists_the_chapters_and_an_entry_glides_to_its_chapter()
    {
        using var game = new RunningGame();
        var chronicle = GameRoot.Instance.Session.World.Chronicle;
        string[] titles = ["Salt", "Fog", "Ash"];
        // Each chapter spans only the first live sequence number, and the synopsis repeats one
        // sentence 60 times, so each card is tall and the cards cannot all fit in view at once.
        foreach (var title in titles)
            chronicle.TryAdd(new Chapter { Title = title, Synopsis = string.Concat(Enumerable.Repeat("The night went on. ", 60)), FirstSeq = chronicle.FirstLiveSeq, LastSeq = chronicle.FirstLiveSeq });
        game.Type("I wait");

        AppShell.Instance.Open("world");
        game.Frames(3);
        var screen = AppShell.Instance.Host.Current!;
        var entries = game.All<Button>(screen).ToList();
        Assert.Equal([UiStrings.ChapterTocEntry("I", "Salt"), UiStrings.ChapterTocEntry("II", "Fog"), UiStrings.ChapterTocEntry("III", "Ash")], entries.Select(b => b.Text));
        var cards = game.All<ChapterCard>(screen).ToList();
        Assert.Equal(titles, cards.Select(c => game.Shown(c).Split('\n')[2]));

        var scroll = game.All<SmoothScroll>(screen).Single();
        // The second entry is pressed before the first, so the scroll is checked moving down to a
        // card and then back up, each time one frame after the press and within half a pixel.
        foreach (var i in new[] { 1, 0 })
        {
            entries[i].EmitSignal(BaseButton.SignalName.Pressed);
            game.Frames(1);
            Assert.Equal(24f, cards[i].GlobalPosition.Y - scroll.GlobalPosition.Y, 0.5f);
        }
    }
}
