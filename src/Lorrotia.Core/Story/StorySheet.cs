using System.Text.Json.Serialization;

namespace Lorrotia.Core.Story;

public sealed record Chapter
{
    public int Number { get; init; }
    public required string Title { get; init; }
    public string Description { get; init; } = "";
    /// <summary>Compact digest of this act.</summary>
    public required string Synopsis { get; init; }
    public long FromMinute { get; init; }
    public long ToMinute { get; init; }
    public int FirstSeq { get; init; }
    public int LastSeq { get; init; }
}

public sealed record JournalEntry(long Minute, EntryKind Kind, string Text)
{
    /// <summary>Prose for scene frames: replayed verbatim, never through the model.</summary>
    public string? Image { get; init; }
}

/// <summary>
/// The shared trip history — every event any character saw, in one timeline. The source of
/// truth; the conversation thread is a lossy index over it. Most recent context is rendered
/// every turn; everything is searchable back to minute zero.
/// </summary>
public sealed class Journal
{
    [JsonIgnore] public int Count => Entries.Count;
    /// <summary>
    /// Sequence numbers are list indices, so this is -1 for an empty journal.
    /// </summary>
    [JsonIgnore] public int LastSeq => Entries.Count - 1;

    /// <summary>Record an event; its sequence number is its index. Returns the recorded entry.</summary>
    public JournalEntry Add(long minute, EntryKind kind, string text, string? image = null)
    {
        var entry = new JournalEntry(minute, kind, text) { Image = image };
        Entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Fix an entry's TEXT in place, keeping its minute, kind and seq — the one sanctioned way to
    /// amend the past on disk. The caller must have asked the player first; this is the tool's
    /// hand, not the model's, and corrections are deliberately not journaled (they ARE the
    /// retcon, and re-confessing the fix is what helps the quest stall).
    /// </summary>
    public bool Revise(int seq, string text)
    {
        if (seq < 0 || seq >= Entries.Count || string.IsNullOrWhiteSpace(text)) return false;
        // The record is replaced with a copy, so minute, kind and image carry over and only the
        // trimmed text changes.
        Entries[seq] = Entries[seq] with { Text = text.Trim() };
        return true;
    }

    /// <summary>The most recent entries, optionally only certain kinds, oldest first.</summary>
    public IEnumerable<JournalEntry> Last(int count, params EntryKind[] kinds)
    {
        // No kinds means every kind, and a count larger than the matches just returns them all.
        IEnumerable<JournalEntry> matching = kinds.Length == 0 ? Entries : Entries.Where(e => kinds.Contains(e.Kind));
        return matching.TakeLast(count);
    }

    /// <summary>Entries from a sequence number onward, with their numbers — thread rendering's window.</summary>
    public IEnumerable<(int Seq, JournalEntry Entry)> From(int seq)
    {
        // A negative seq starts at 0, so the FirstLiveSeq of an unfolded chronicle reads the whole
        // journal.
        for (int i = Math.Max(0, seq); i < Entries.Count; i++)
            yield return (i, Entries[i]);
    }

    /// <summary>
    /// Entries are only appended or replaced in place, which keeps every seq pointing at the same
    /// event.
    /// </summary>
    public List<JournalEntry> Entries { get; set; } = [];
}
