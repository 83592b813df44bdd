using System.Collections.Generic;
using Godot;
using Lorrotia.Core.Views;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.UI.Screens;

/// <summary>The frontmatter block as its own page — the land's synopsis, a table of contents,
/// and one card per chapter. Each contents entry glides the page to its chapter.</summary>
public partial class ChronicleScreen : PageScreen
{
    protected override void Fill(GameView view)
    {
        var story = view.Story;
        SetCaption($"{story.WorldName} · {story.DateLabel}");

        Section(UiStrings.TheLand, topGap: 0);
        Body.AddChild(Ui.Prose(story.Premise, "Synopsis"));

        // With no chapters there is no contents list and no page break, only the synopsis and the
        // empty state.
        if (story.Chapters.Count == 0)
        {
            Body.AddChild(Ui.Space(30));
            Body.AddChild(new EmptyState("scroll", UiStrings.NoChaptersYet));
            return;
        }

        Section(UiStrings.Chapters, topGap: 34);
        var cards = new List<ChapterCard>();
        foreach (var chapter in story.Chapters)
        {
            // Taken before the Add below, so i is the index this chapter's card is about to get.
            // The click looks it up in the finished list.
            var i = cards.Count;
            var entry = Ui.Button(UiStrings.ChapterTocEntry(chapter.Numeral, chapter.Title), "Ghost", () => GlideTo(cards[i]));
            entry.Alignment = HorizontalAlignment.Left;
            entry.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            Body.AddChild(entry);
            cards.Add(new ChapterCard(chapter));
        }

        Body.AddChild(Ui.Space(30));
        Body.AddChild(new PageBreak());

        // Cards go in after every contents entry and the page break, so the contents stay together
        // at the top.
        foreach (var card in cards)
        {
            Body.AddChild(Ui.Space(40));
            Body.AddChild(card);
        }
    }

    /// <summary>
    /// Puts the card's top 24 px below the top of the scroll view. Its offset inside the scrolled
    /// content is its global Y, minus the scroll's global Y, plus the current scroll. Example: card
    /// at 900, scroll at 100, scrolled 200 gives 900 - 100 + 200 - 24 = 976.
    /// </summary>
    private void GlideTo(Control card)
    {
        // Land the card's head just below the top of the view.
        Scroll.ScrollVertical = Mathf.RoundToInt(card.GlobalPosition.Y - Scroll.GlobalPosition.Y + Scroll.ScrollVertical - 24);
    }
}
