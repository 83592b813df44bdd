/*
 * Tracks which journal entries have been summarised into numbered chapters. PickFold proposes the
 * next range of live entries to fold, and TryAdd accepts a chapter only if it continues exactly
 * from the last folded sequence.
 */
using System.Text.Json.Serialization;

namespace Lorrotia.Core.Story;

public sealed class Chronicle
{
    public List<Chapter> Chapters { get; set; } = [];
    public int FoldedThrough { get; set; } = -1;

    [JsonIgnore] public int FirstLiveSeq => FoldedThrough + 1;

    public bool TryAdd(Chapter chapter)
    {
        // Chapters must be contiguous: if FoldedThrough is 4, only a chapter starting at 5 is
        // accepted.
        if (chapter.FirstSeq != FirstLiveSeq || chapter.LastSeq < chapter.FirstSeq) return false;
        if (string.IsNullOrWhiteSpace(chapter.Title) || string.IsNullOrWhiteSpace(chapter.Synopsis)) return false;
        Chapters.Add(chapter with { Number = Chapters.Count + 1 });
        FoldedThrough = chapter.LastSeq;
        return true;
    }

    public static bool IsPage(EntryKind kind) => kind is EntryKind.Narration
        or EntryKind.Prologue;

    public (int first, int last)? PickFold(Journal journal, int foldAtChars, int keepChars)
    {
        var live = journal.From(FirstLiveSeq).ToList();
        int pageChars = live.Where(e => IsPage(e.Entry.Kind)).Sum(e => e.Entry.Text.Length);
        if (pageChars < foldAtChars) return null;

        int kept = 0;
        // Walks back from the newest entry until enough page text is kept and a Player entry is
        // reached. The fold ends just before that entry, so the live part starts at it.
        for (int i = live.Count - 1; i > 0; i--)
        {
            var (seq, e) = live[i];
            if (IsPage(e.Kind)) kept += e.Text.Length;
            if (kept >= keepChars && e.Kind == EntryKind.Player)
                return (FirstLiveSeq, seq - 1);
        }
        return null;
    }
}
