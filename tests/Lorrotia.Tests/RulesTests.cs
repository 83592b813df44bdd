/*
 * Checks ReplyParser against each phase's reply shape and Chronicle.PickFold against a small
 * journal. The parser cases cover prose around the JSON, out-of-range values, unknown entries,
 * cut-off replies and plain text.
 */
using Lorrotia.Brain.Protocol;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Story;

namespace Lorrotia.Tests;

/// <summary>The rules the turns and jobs rest on: reading each phase's reply, and folding the chronicle.</summary>
public class RulesTests
{
    [Fact]
    public void An_intent_keeps_sane_checks_and_falls_back_to_prose()
    {
        // Text before the JSON is skipped, the DC 99 check is dropped, and 90000 minutes is capped
        // at one week, 60*24*7 = 10080.
        var intent = ReplyParser.ParseIntent("""Sure! {"echo": "You pry.", "checks": [{"skill": "Athletics", "dc": 12}, {"skill": "Stealth", "dc": 99}], "minutes": 90000}""");
        Assert.Equal(("You pry.", "Athletics", 60 * 24 * 7), (intent.Echo, intent.Checks.Single().Skill, intent.Minutes));

        // Plain text becomes the summary, and minutes default to 5.
        Assert.Equal(("I just look.", 5), (ReplyParser.ParseIntent("I just look.").Summary, ReplyParser.ParseIntent("I just look.").Minutes));
    }

    [Fact]
    public void A_narration_reads_changes_and_actions_and_reports_what_it_skipped()
    {
        // The unknown op "fly" becomes one problem instead of an exception; the action with no
        // label is dropped, and a label with no command uses the label as its command.
        var reply = ReplyParser.ParseNarration("""{"narration": "Rain.", "changes": [{"op": "add_item", "item": "Key"}, {"op": "fly"}], "actions": [{"label": "Wait"}, {"command": "no label"}]}""");

        Assert.IsType<AddItem>(reply.Changes.Single());
        Assert.Single(reply.Problems);
        Assert.Equal(("Wait", "Wait"), (reply.Actions.Single().Label, reply.Actions.Single().Command));

        Assert.Equal("Just prose.", ReplyParser.ParseNarration("Just prose.").Narration);
        // A reply cut off mid-string still yields the narration read so far.
        Assert.Equal("Half a sen", ReplyParser.ExtractStreamingNarration("""{"narration": "Half a sen"""));
    }

    [Fact]
    public void Chapters_notes_and_translations_read_their_own_shapes()
    {
        Assert.Null(ReplyParser.ParseChapter("""{"title": "No synopsis"}"""));
        Assert.Equal("Tide", ReplyParser.ParseChapter("""{"title": "Tide", "synopsis": "It rose."}""")!.Title);

        var note = Assert.IsType<WriteNote>(ReplyParser.ParseNotes("""{"notes": [{"id": "n", "category": "recipe", "title": "Tar", "text": "Pine and heat."}]}""").Changes.Single());
        Assert.Equal(NoteCategory.Recipe, note.Category);

        // The empty translation is dropped, leaving a single item.
        Assert.Equal("灯塔", ReplyParser.ParseTranslationMap("""{"items": {"loc.name": "灯塔", "empty": ""}}""").Single().Value);
    }

    [Fact]
    public void The_chronicle_folds_old_pages_and_keeps_the_newest_turns()
    {
        var journal = new Journal();
        var chronicle = new Chronicle();
        // Four turns of an 8-character player line and a 100-character narration fill seqs 0 to 7,
        // about 432 characters in all.
        for (int i = 0; i < 4; i++)
        {
            journal.Add(0, EntryKind.Player, "I go on.");
            journal.Add(0, EntryKind.Narration, new string('~', 100));
        }

        // 432 characters is under the 500 threshold, so nothing is folded.
        Assert.Null(chronicle.PickFold(journal, foldAtChars: 500, keepChars: 100));
        // With a 400 threshold and 200 to keep, the fold takes seqs 0 to 3 and leaves the last two
        // turns (216 characters) unfolded.
        Assert.Equal((0, 3), chronicle.PickFold(journal, foldAtChars: 400, keepChars: 200));

        chronicle.TryAdd(new Chapter { Title = "One", Synopsis = "Went on.", LastSeq = 3 });
        // Once a chapter ends at seq 3, only seqs 4 to 7 lie beyond it, and no new fold is
        // offered.
        Assert.Null(chronicle.PickFold(journal, foldAtChars: 400, keepChars: 200));
    }
}
