/*
 * Condenses a run of older journal pages into a new chapter of the chronicle. Chronicle.PickFold,
 * driven by the pack's chronicle settings, chooses the page range. Prepare builds a prompt from
 * the world premise, the player, the chapters written so far with the last synopsis, and the
 * chosen pages. That range travels through JobPrompt.State into Apply, which parses the reply and
 * appends the chapter. Apply throws JobRejected if the reply lacks a title or synopsis, or if the
 * chronicle refuses the chapter.
 */
using System.Text;
using Lorrotia.Core.Localization;
using Lorrotia.Brain.Packs;
using Lorrotia.Brain.Protocol;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;
using Lorrotia.Brain.Transport;

namespace Lorrotia.Brain.Jobs;

/// <summary>
/// Folds the oldest unproduced prose into a numbered chapter of the story
/// book, so the book stays shorter than the pages.
/// </summary>
public sealed class ChronicleJob : IBackgroundJob
{
    public string Id => "chronicle";
    public string Label => Loc.Pick("Writing a chapter", "撰写故事章节");
    public BrainPhase Phase => BrainPhase.Chronicle;

    /// <summary>
    /// Due exactly when Pick finds a range. Prepare calls Pick again later, so it can still come
    /// back empty.
    /// </summary>
    public bool IsDue(JobContext c) => Pick(c) is not null;

    public JobPrompt? Prepare(JobContext c)
    {
        (int first, int last)? range = Pick(c);
        // Returning null makes the scheduler log the run as having nothing to do instead of
        // calling the model.
        if (range is null) return null;

        bool zh = Loc.IsChinese;
        WorldState w = c.World;
        Journal journal = w.Journal;
        StringBuilder prompt = new();
        prompt.AppendLine(zh ? $"# 世界：{w.Name}" : $"# WORLD: {w.Name}").AppendLine(w.Premise.Trim()).AppendLine();
        prompt.AppendLine(zh
            ? $"# 玩家（“你”）\n{w.Player.Name}：{w.Player.Description}\n"
            : $"# THE PLAYER (\"you\")\n{w.Player.Name}: {w.Player.Description}\n");

        IReadOnlyList<Chapter> chapters = w.Chronicle.Chapters;
        if (chapters.Count > 0)
        {
            prompt.AppendLine(zh ? "# 已写成的章节" : "# CHAPTERS ALREADY WRITTEN");
            foreach (Chapter chapter in chapters)
                prompt.AppendLine($"{chapter.Number}. {chapter.Title} — {chapter.Description}");
            // Indexing with ^1 is valid only because the Count check above guarantees at least one
            // chapter.
            prompt.AppendLine(zh
                ? "\n上一章梗概（供衔接）：\n" + chapters[^1].Synopsis + "\n"
                : "\nThe last chapter's synopsis, for continuity:\n" + chapters[^1].Synopsis + "\n");
        }

        prompt.AppendLine(zh ? "# 待重述书页（起始）" : "# PAGES TO RETELL (begin)");
        // Walks the journal from the first chosen seq and stops at the first entry past last.
        foreach ((int seq, JournalEntry entry) in journal.From(range.Value.first)
                     .TakeWhile(e => e.Seq <= range.Value.last))
        {
            // Player input is quoted with "> ", while prologue and narration go in verbatim. Any
            // other entry kind is left out of the retelling.
            if (entry.Kind == EntryKind.Player)
                prompt.AppendLine($"> {entry.Text}").AppendLine();
            else if (entry.Kind is EntryKind.Prologue or EntryKind.Narration)
                prompt.AppendLine(entry.Text).AppendLine();
        }
        prompt.AppendLine(zh ? "# 待重述书页（结束）" : "# PAGES TO RETELL (end)").AppendLine();
        prompt.AppendLine(c.Pack.Prompt("jobs/chronicle"));

        // CoveredThroughSeq stays at its default of -1, so the scheduler leaves this job's LastSeq
        // alone. The page range itself rides in State.
        return new JobPrompt(prompt.ToString(), range.Value, CoveredMinute: w.Clock.TotalMinutes);
    }

    public string Apply(JobContext c, JobPrompt prompt, string reply)
    {
        bool zh = Loc.IsChinese;
        (int first, int last) = ((int first, int last))prompt.State!;
        ChapterReply? chapter = ReplyParser.ParseChapter(reply)
            ?? throw new JobRejected(zh ? "返回的章节缺少标题或梗概。" : "The chapter reply had no title or synopsis.");

        Journal journal = c.World.Journal;
        bool added = c.World.Chronicle.TryAdd(new Chapter
        {
            Title = chapter.Title, Description = chapter.Description, Synopsis = chapter.Synopsis,
            FirstSeq = first, LastSeq = last,
            FromMinute = journal.Entries[first].Minute, ToMinute = journal.Entries[last].Minute,
        });
        // TryAdd refusing the chapter means the book changed during the model call. The scheduler
        // catches JobRejected and logs the run as failed.
        if (!added) throw new JobRejected(zh
            ? "撰写章节期间故事书已推进，稍后将重新生成。"
            : "The story book moved on while this chapter was written; it will be redone.");
        // The count is read after the add, so it is the new chapter's number.
        return zh
            ? Loc.ChapterNumeral(c.World.Chronicle.Chapters.Count) + "：" + chapter.Title
            : $"Chapter {c.World.Chronicle.Chapters.Count}: {chapter.Title}";
    }

    /// <summary>The run of pages to fold into the next chapter, or null if none is due.</summary>
    private static (int first, int last)? Pick(JobContext c)
    {
        Settings settings = c.Pack.JobSettings<Settings>("chronicle");
        return c.World.Chronicle.PickFold(c.World.Journal, settings.FoldAtChars, settings.KeepChars);
    }

    /// <summary>Settings: trigger and fold sizes.</summary>
    public sealed class Settings : JobSettingsBase
    {
        /// <summary>Characters of unproduced prose at which folding starts.</summary>
        public int FoldAtChars { get; init; } = 12_000;

        /// <summary>Most recent characters kept out of every chapter.</summary>
        public int KeepChars { get; init; } = 6_000;
    }
}
