namespace Lorrotia.Core.Story;

/// <summary>
/// A personal note-card — curated, searchable, and carried between sessions.
/// </summary>
public sealed class Note
{
    public required string Id { get; init; }
    public required string Title { get; set; }
    public NoteCategory Category { get; set; } = NoteCategory.Knowledge;
    public string Text { get; set; } = "";
    public string About { get; set; } = "";
    public List<string> Ingredients { get; set; } = [];
    public List<string> Tags { get; set; } = [];
    public NoteSource Source { get; set; } = NoteSource.Ai;
    public long Minute { get; set; }        // play time of capture
    public bool Pinned { get; set; }
}

/// <summary>
/// The people and places the party has met or visited, and those it has only heard of.
/// Meeting or visiting clears the rumour; a rumour never downgrades what is already known.
/// </summary>
public sealed class KnownWorld
{
    /// <summary>
    /// Blank ids are ignored. Meeting moves an id out of the rumours, so rumoured-then-met ends as
    /// met.
    /// </summary>
    public void MarkPersonMet(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        People.Add(id);
        RumoredPeople.Remove(id);
    }

    /// <summary>
    /// A rumour about someone already met is dropped, so knowledge never falls back to hearsay.
    /// </summary>
    public void MarkPersonRumored(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || People.Contains(id)) return;
        RumoredPeople.Add(id);
    }

    public void MarkPlaceVisited(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        Places.Add(id);
        RumoredPlaces.Remove(id);
    }

    public void MarkPlaceRumored(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || Places.Contains(id)) return;
        RumoredPlaces.Add(id);
    }

    /// <summary>
    /// The Mark methods keep an id in only one of a known set and its rumoured set; adding to these
    /// sets directly skips that rule.
    /// </summary>
    public HashSet<string> People { get; set; } = [];
    public HashSet<string> Places { get; set; } = [];
    public HashSet<string> RumoredPeople { get; set; } = [];
    public HashSet<string> RumoredPlaces { get; set; } = [];
}
