/*
 * Three world changes each find a character or location in a WorldState, check it, and then change
 * only the fields whose inputs are not blank. Each returns a ChangeOutcome. Both character changes
 * find their target through Lookup.Character and return its failure outcome as is. UpdateLocation
 * uses the player's current location when no place is named. Growing lists are held to fixed
 * limits, and every successful change is hidden except a change to the player's title.
 */
using Lorrotia.Core.Characters;
using Lorrotia.Core.Localization;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

/// <summary>Update how a person relates to the player — used when the narrator wants
/// a character's stance to reflect past events. Deltas are clamped so one turn can't
/// swing trust wildly.</summary>
public sealed record UpdateRelationship : WorldChange {
  public const int MaxPromises = 15;
  public const int MaxKnownFacts = 20;

  public required string Character { get; init; }

  public int DispositionDelta { get; init; }
  public int TrustDelta { get; init; }
  public string Role { get; init; } = "";
  public string AddPromise { get; init; } = "";
  public string FulfillPromise { get; init; } = "";
  public string AddKnownFact { get; init; } = "";
  public string Memory { get; init; } = "";

  public override ChangeOutcome ApplyTo(WorldState world) {
    if (!Lookup.Character(world, Character, out var character, out var missing)) return missing;
    // This check runs before anything is written, so a rejected call leaves the character
    // unchanged.
    if (character.Id == world.PlayerId) return ChangeOutcome.Rejected("Cannot update relationship with the player.");
    if (DispositionDelta != 0)
      character.Disposition = Math.Clamp(character.Disposition + Math.Clamp(DispositionDelta, -30, 30), -100, 100);
    if (TrustDelta != 0)
      character.Trust = Math.Clamp(character.Trust + Math.Clamp(TrustDelta, -30, 30), -100, 100);
    if (!string.IsNullOrWhiteSpace(Role))
      character.Role = Role.Trim();
    // Matching ignores case and uses the trimmed text. The removal runs before the add below, so
    // fulfilling and adding the same promise in one change does not strip out the new entry.
    if (!string.IsNullOrWhiteSpace(FulfillPromise))
      character.Promises.RemoveAll(p => p.Equals(FulfillPromise.Trim(), StringComparison.OrdinalIgnoreCase));
    if (!string.IsNullOrWhiteSpace(AddPromise))
      Lookup.AddDistinctCapped(character.Promises, AddPromise, MaxPromises);
    if (!string.IsNullOrWhiteSpace(AddKnownFact))
      Lookup.AddDistinctCapped(character.KnownFacts, AddKnownFact, MaxKnownFacts);
    if (!string.IsNullOrWhiteSpace(Memory)) {
      character.Memories.Add(Memory.Trim());
      // At most one memory is added per call, so dropping the oldest entry at index 0 once keeps
      // the list at Remember.MaxMemories.
      if (character.Memories.Count > Remember.MaxMemories) character.Memories.RemoveAt(0);
    }
    return ChangeOutcome.Hidden($"Updated relationship with {character.Name}.");
  }
}

/// <summary>Change a character's name, class, title, or goal (gently). Use when the
/// player's fiction names a class, reveals a true name, or their role shifts.</summary>
public sealed record UpdateCharacter : WorldChange {
  public string Character { get; init; } = "";
  public string Name { get; init; } = "";
  public string Ancestry { get; init; } = "";
  public string Background { get; init; } = "";
  public string Class { get; init; } = "";
  public string Title { get; init; } = "";
  public string Goal { get; init; } = "";
  public string Description { get; init; } = "";
  /// <summary>Add one proficient skill (e.g. "Stealth", "Lore").</summary>
  public string AddProficiency { get; init; } = "";
  public int? Level { get; init; }

  public override ChangeOutcome ApplyTo(WorldState world) {
    if (!Lookup.Character(world, Character, out var character, out var missing)) return missing;
    // A null Level does not match this pattern and passes. Checking before any field is assigned
    // means a bad level such as 0 or 21 changes nothing.
    if (Level is < 1 or > 20) return ChangeOutcome.Rejected($"Level must be 1 to 20, not {Level}.");
    // The title is saved before any fields are overwritten so the check at the end can see whether
    // it changed.
    var previousTitle = character.Title;
    if (!string.IsNullOrWhiteSpace(Name)) character.Name = Name.Trim();
    if (!string.IsNullOrWhiteSpace(Ancestry)) character.Ancestry = Ancestry.Trim();
    if (!string.IsNullOrWhiteSpace(Background)) character.Background = Background.Trim();
    if (!string.IsNullOrWhiteSpace(Class)) character.Class = Class.Trim();
    if (!string.IsNullOrWhiteSpace(Title)) character.Title = Title.Trim();
    if (!string.IsNullOrWhiteSpace(Goal)) character.Goal = Goal.Trim();
    if (!string.IsNullOrWhiteSpace(Description)) character.Description = Description.Trim();
    if (!string.IsNullOrWhiteSpace(AddProficiency)) {
      var skill = AddProficiency.Trim();
      // The duplicate check ignores case, so "stealth" is not added when "Stealth" is already
      // listed.
      if (!character.Proficiencies.Contains(skill, StringComparer.OrdinalIgnoreCase)) character.Proficiencies.Add(skill);
    }
    if (Level is { } newLevel) character.Level = newLevel;
    // The != comparison is ordinal, so a title that changes only in case still counts as a change
    // and is shown. Setting the same title again gives a hidden outcome.
    if (character.Id == world.PlayerId && character.Title != previousTitle)
      return ChangeOutcome.Shown(Loc.TitleChanged(character.Title));
    return ChangeOutcome.Hidden($"Updated {character.Name}.");
  }
}

/// <summary>Change a location's features, state, or exits (things found, destroyed,
/// opened, or revealed). Missing Location updates the current spot.</summary>
public sealed record UpdateLocation : WorldChange {
  public const int MaxStateNotes = 12;

  public string Location { get; init; } = "";
  public string Name { get; init; } = "";
  public string Description { get; init; } = "";
  public List<string> AddFeatures { get; init; } = [];
  public List<string> RemoveFeatures { get; init; } = [];
  public string StateNote { get; init; } = "";
  /// <summary>Connect this place to other places, in both directions.</summary>
  public List<string> AddExits { get; init; } = [];
  /// <summary>Per-exit travel notes, keyed by place name or id (empty value removes).</summary>
  public Dictionary<string, string> ExitNotes { get; init; } = new();

  public override ChangeOutcome ApplyTo(WorldState world) {
    // A blank Location means the player's current location.
    var where = string.IsNullOrWhiteSpace(Location) ? world.Player.LocationId : Location;
    var target = world.FindLocation(where);
    if (target is null) return ChangeOutcome.Rejected($"No place called '{where}'.");

    if (!string.IsNullOrWhiteSpace(Name)) target.Name = Name.Trim();
    if (!string.IsNullOrWhiteSpace(Description)) target.Description = Description.Trim();
    foreach (var feature in AddFeatures) {
      // The null-conditional Trim lets null entries in the list be skipped rather than throw.
      var f = feature?.Trim();
      if (!string.IsNullOrEmpty(f) && !target.Features.Contains(f, StringComparer.OrdinalIgnoreCase))
        target.Features.Add(f);
    }
    // Removals run after additions, so a feature named in both lists is removed in the end.
    foreach (var feature in RemoveFeatures) {
      var f = feature?.Trim();
      if (!string.IsNullOrEmpty(f))
        target.Features.RemoveAll(existing => existing.Equals(f, StringComparison.OrdinalIgnoreCase));
    }
    if (!string.IsNullOrWhiteSpace(StateNote))
      Lookup.AddDistinctCapped(target.StateNotes, StateNote, MaxStateNotes);

    Lookup.LinkExits(world, target, AddExits);
    foreach (var (exitWhere, note) in ExitNotes) {
      // The key becomes the found location's id, or else the slug of the given text, so a note can
      // be stored for a place that was not found. An entry whose slug is empty is skipped.
      var destination = world.FindLocation(exitWhere)?.Id ?? Lookup.Slug(exitWhere);
      if (destination.Length == 0) continue;
      // A blank note deletes any note stored for that destination instead of saving an empty one.
      if (string.IsNullOrWhiteSpace(note)) target.ExitNotes.Remove(destination);
      else target.ExitNotes[destination] = note.Trim();
    }
    return ChangeOutcome.Hidden($"Updated {target.Name}.");
  }
}
