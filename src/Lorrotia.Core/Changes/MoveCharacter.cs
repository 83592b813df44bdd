using Lorrotia.Core.Localization;
using Lorrotia.Core.World;
using System.Text.Json.Serialization;

namespace Lorrotia.Core.Changes
{
    /// <summary>
    /// Puts a character in a place.
    /// They may be somewhere different from the player, and a place that does not
    /// exist cannot be chosen, so a wrong name from the DM changes nothing.
    /// </summary>
    public sealed record MoveCharacter : WorldChange
    {
        public string Character { get; init; } = "";
        public required string Location { get; init; }

        public override ChangeOutcome ApplyTo(WorldState world)
        {
            if (!Lookup.Character(world, Character, out var who, out var fail))
                return fail;

            var place = world.FindLocation(Location);

            // Refusing before the assignment leaves the character where they were.
            if (place == null)
                return ChangeOutcome.Rejected($"No place called '{Location}'. Add it with add_location first.");

            who.LocationId = place.Id;

            // Only the player's own move is shown. Other characters' moves stay hidden, since they
            // may be elsewhere.
            return who.Id == world.PlayerId
                ? ChangeOutcome.Shown(Loc.MovedToPlayer(place.Name))
                : ChangeOutcome.Hidden($"{who.Name} moved to {place.Name}.");
        }
    }
}
