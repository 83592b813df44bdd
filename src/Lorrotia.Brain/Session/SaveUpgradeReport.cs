using System.Linq;

namespace Lorrotia.Brain.Session;

/// <summary>What bringing an older save forward against the current pack content changed
/// (<see cref="SaveSlot.Upgrade"/>).</summary>
public readonly record struct SaveUpgradeReport(
    bool MetadataUpdated,
    int AddedLocations,
    int AddedExits,
    int AddedCharacters,
    int AddedFacts,
    int AddedFronts,
    int AddedClues)
{
    /// <summary>Nothing changed (no content added, nothing filled in).</summary>
    public static SaveUpgradeReport None { get; } = default;

    /// <summary>
    /// Unlike ContentAdditions, exits and a metadata-only update both count here.
    /// </summary>
    public bool AnyChanges
        => MetadataUpdated || AddedLocations > 0 || AddedExits > 0 || AddedCharacters > 0
            || AddedFacts > 0 || AddedFronts > 0 || AddedClues > 0;

    /// <summary>The number of new places/characters/facts/fronts/clues the pack brought in (metadata
    /// changes and exits excluded).</summary>
    public int ContentAdditions => AddedLocations + AddedCharacters + AddedFacts + AddedFronts + AddedClues;

    /// <summary>One compact line listing what changed (e.g. "+2 places, +7 paths, +1 person, +4 lore,
    /// +1 front, +1 clue") — "" when <see cref="AnyChanges"/> is false.</summary>
    public string Summary()
    {
        // The checks are "> 0", so zero or negative counts are left out. For example, 1 location
        // and 3 exits give "+1 place, +3 paths".
        var parts = new List<string>();
        if (AddedLocations > 0) parts.Add($"+{AddedLocations} place{(AddedLocations == 1 ? "" : "s")}");
        if (AddedExits > 0) parts.Add($"+{AddedExits} path{(AddedExits == 1 ? "" : "s")}");
        if (AddedCharacters > 0) parts.Add($"+{AddedCharacters} person{(AddedCharacters == 1 ? "" : "s")}");
        // "lore" takes no plural form.
        if (AddedFacts > 0) parts.Add($"+{AddedFacts} lore");
        if (AddedFronts > 0) parts.Add($"+{AddedFronts} front{(AddedFronts == 1 ? "" : "s")}");
        if (AddedClues > 0) parts.Add($"+{AddedClues} clue{(AddedClues == 1 ? "" : "s")}");
        // "metadata synced" appears only when nothing was added; any addition hides it.
        if (parts.Count == 0 && MetadataUpdated) parts.Add("metadata synced");
        return string.Join(", ", parts);
    }
}
