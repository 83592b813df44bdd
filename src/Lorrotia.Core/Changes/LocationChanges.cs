/*
 * Creates a location, or updates the one with the same slug id. It then merges features and passes
 * exit linking to Lookup.LinkExits.
 */
using System.Collections.Generic;
using System.Linq;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

/// <summary>Add (or update) a place, optionally linked to others. Exits are linked through
/// the shared <see cref="Lookup.LinkExits"/>.</summary>
public sealed record AddLocation : WorldChange
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public List<string> Exits { get; init; } = new();
    public List<string> Features { get; init; } = new();

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        // The slug of Name is used only when Id is empty. If both slug to nothing, the change is
        // rejected.
        var id = Lookup.Slug(Id.Length > 0 ? Id : Name);
        if (id.Length == 0) return ChangeOutcome.Rejected("Location needs an id or name.");

        if (!world.Locations.TryGetValue(id, out var place))
        {
            // Name is set only on creation. An existing place keeps its name even when a different
            // one is given.
            place = new Location { Id = id, Name = Name };
            world.Locations[id] = place;
        }
        // An empty description leaves the existing one in place.
        if (Description.Length > 0) place.Description = Description;
        // Features already on the place are skipped.
        foreach (var f in Features.Where(f => !place.Features.Contains(f))) place.Features.Add(f);
        Lookup.LinkExits(world, place, Exits);
        return ChangeOutcome.Hidden("Place '" + Name + "' is on the map.");
    }
}
