/*
 * Introduces a non-player character, or updates the one whose slug id matches. All validation runs
 * before any mutation, so a rejected change leaves the world untouched. Validation covers the id,
 * the player guard and the location lookup.
 */
using System;
using Lorrotia.Core.Characters;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

/// <summary>Introduce a character. If the id already exists, the description, goal and location
/// update instead — so a model that forgets it introduced someone once can still talk about them.</summary>
public sealed record AddCharacter : WorldChange
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Ancestry { get; init; } = "";
    public string Class { get; init; } = "";
    public string Description { get; init; } = "";
    public string Location { get; init; } = "";
    public string Goal { get; init; } = "";
    /// <summary>How they start out toward the player, −100..100.</summary>
    public int Disposition { get; init; }

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        var id = Lookup.Slug(Id.Length > 0 ? Id : Name);
        if (id.Length == 0) return ChangeOutcome.Rejected("Character needs an id or name.");
        // The check uses the slugged id, so any spelling that slugs to the player's id is refused.
        if (id == world.PlayerId) return ChangeOutcome.Rejected("add_character cannot edit the player.");

        var location = Location.Length == 0 ? null : world.FindLocation(Location);
        // A location that is named but not found rejects the change, even for an existing
        // character.
        if (Location.Length > 0 && location == null)
            return ChangeOutcome.Rejected("No place called '" + Location + "'.");

        if (world.Characters.TryGetValue(id, out var existing))
        {
            // Updates only overwrite Description, Goal and location, and only when they are
            // non-empty. Name, Ancestry, Class and Disposition are ignored here.
            if (Description.Length > 0) existing.Description = Description;
            if (Goal.Length > 0) existing.Goal = Goal;
            // The resolved location's Id is stored, not the text that was given.
            if (location != null) existing.LocationId = location.Id;
            return ChangeOutcome.Hidden("Updated " + existing.Name + ".");
        }

        var character = new Character
        {
            Id = id,
            Name = Name,
            Ancestry = Ancestry,
            Class = Class,
            Description = Description,
            LocationId = location?.Id ?? world.Player.LocationId,
            Goal = Goal,
            Disposition = Math.Clamp(Disposition, -100, 100),
            Vitals = { [VitalKind.Health] = new Vital(10, 10) },
        };
        world.Characters[id] = character;
        return ChangeOutcome.Hidden(Name + " entered the world.");
    }
}
