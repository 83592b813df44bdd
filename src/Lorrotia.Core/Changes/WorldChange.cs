using System.Text.Json.Serialization;
using Lorrotia.Core.Characters;

using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

/// <summary>
/// One delta to the world. Polymorphic on "op" so the model picks the kind.
/// Application stays on the types themselves.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "op")]
[JsonDerivedType(typeof(AdjustVital), "adjust_vital")]
[JsonDerivedType(typeof(AddItem), "add_item")]
[JsonDerivedType(typeof(RemoveItem), "remove_item")]
[JsonDerivedType(typeof(AdjustCoins), "adjust_coins")]
[JsonDerivedType(typeof(MoveCharacter), "move")]
[JsonDerivedType(typeof(AddCondition), "add_condition")]
[JsonDerivedType(typeof(RemoveCondition), "remove_condition")]
[JsonDerivedType(typeof(Remember), "remember")]
[JsonDerivedType(typeof(AdjustDisposition), "adjust_disposition")]
[JsonDerivedType(typeof(SetFact), "set_fact")]
[JsonDerivedType(typeof(AddCharacter), "add_character")]
[JsonDerivedType(typeof(AddLocation), "add_location")]
[JsonDerivedType(typeof(UpdateThread), "thread")]
[JsonDerivedType(typeof(AdvanceTime), "advance_time")]
[JsonDerivedType(typeof(WriteNote), "note")]
[JsonDerivedType(typeof(UpdateItem), "update_item")]
[JsonDerivedType(typeof(UpdateRelationship), "update_relationship")]
[JsonDerivedType(typeof(UpdateCharacter), "update_character")]
[JsonDerivedType(typeof(UpdateLocation), "update_location")]
[JsonDerivedType(typeof(Discover), "discover")]
[JsonDerivedType(typeof(DeleteNote), "delete_note")]
[JsonDerivedType(typeof(SetSpine), "set_spine")]
[JsonDerivedType(typeof(AdvanceFront), "advance_front")]
[JsonDerivedType(typeof(PivotFront), "pivot_front")]
[JsonDerivedType(typeof(SetEnvironment), "set_environment")]
[JsonDerivedType(typeof(ManageClue), "clue")]
[JsonDerivedType(typeof(RecordButterfly), "butterfly")]
public abstract record WorldChange {
    /// <summary>The player-facing reason shown in the change tray.</summary>
    public string Reason { get; init; } = "";

    /// <summary>Apply this change to the world; the outcome reports its tray entry.</summary>
    public abstract ChangeOutcome ApplyTo(WorldState world);
}

/// <summary>
/// Shared find-or-reject used by the character changes. Usage:
///   if (!Lookup.Character(world, Target, out var c, out var fail)) return fail;
/// </summary>
internal static class Lookup {
    /// <summary>
    /// fail is set even on success. Callers should read it only when this returns false.
    /// </summary>
    public static bool Character(WorldState world, string idOrName, out Character character, out ChangeOutcome fail) {
        character = world.FindCharacter(idOrName);
        fail = ChangeOutcome.Rejected($"No character called '{idOrName}'.");
        return character != null;
    }

    /// <summary>Player-facing name for the tray.</summary>
    public static string Who(WorldState world, Character c) => Localization.Loc.Who(world, c);

    /// <summary>
    /// Add an entry and keep the list small: deduped case-insensitively and
    /// capped, dropping the oldest.
    /// </summary>
    public static void AddDistinctCapped(List<string> list, string raw, int cap) {
        var text = raw.Trim();
        // Duplicates are checked against the trimmed text ignoring case, so "Key" and " key "
        // count as one. Blank input is ignored.
        if (text.Length == 0 || list.Contains(text, StringComparer.OrdinalIgnoreCase)) return;
        list.Add(text);
        // Each call adds at most one entry, so dropping one keeps a list that started at or under
        // the cap at the cap. With cap 3: [a,b,c] + d → [b,c,d].
        if (list.Count > cap) list.RemoveAt(0);
    }

    /// <summary>
    /// Exits link both ways. Unknown references and self-links are skipped, and an existing exit is
    /// not added twice.
    /// </summary>
    public static void LinkExits(WorldState world, Location place, IEnumerable<string> exits) {
        foreach (var exitRef in exits) {
            var other = world.FindLocation(exitRef);
            if (other == null || other.Id == place.Id) continue;
            if (!place.Exits.Contains(other.Id)) place.Exits.Add(other.Id);
            if (!other.Exits.Contains(place.Id)) other.Exits.Add(place.Id);
        }
    }

    /// <summary>
    /// Trim + dedupe OrdinalIgnoreCase. Blank entries are dropped.
    /// </summary>
    public static List<string> CleanDistinct(IEnumerable<string> items) {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items) {
            var text = item?.Trim();
            // On a case-insensitive duplicate, the first spelling seen is kept.
            if (string.IsNullOrEmpty(text) || !seen.Add(text)) continue;
            result.Add(text);
        }
        return result;
    }

    /// <summary>Append incoming entries to target that aren't already there (OrdinalIgnoreCase).</summary>
    public static void MergeDistinct(List<string> target, IEnumerable<string> incoming) {
        foreach (var item in CleanDistinct(incoming)) {
            // Only the incoming entries are cleaned. What is already in target is left as it is.
            if (!target.Contains(item, StringComparer.OrdinalIgnoreCase)) target.Add(item);
        }
    }

    /// <summary>
    /// Lowercase slug for internal ids: trim, lowercase, keep letters/digits,
    /// map space/dash/underscore to _, collapse repeated underscores, trim
    /// leading/trailing _. Names written as prose still land on a stable key.
    /// </summary>
    public static string Slug(string text) {
        // Other punctuation is dropped without a separator. "Old  Mill-Road" → "old_mill_road" and
        // "O'Brien" → "obrien". Input made only of symbols gives "".
        var buffer = new List<char>();
        foreach (var ch in text.Trim().ToLowerInvariant()) {
            if (char.IsLetterOrDigit(ch)) buffer.Add(ch);
            else if (ch is ' ' or '-' or '_') buffer.Add('_');
        }
        return string.Join('_', new string(buffer.ToArray()).Split('_', StringSplitOptions.RemoveEmptyEntries));
    }
}
