/*
 * Finds the named character, rejects a blank item name or a count outside 1 to 999, then adds the
 * item and its optional details to that character's inventory. It returns a shown outcome with a
 * localized pickup message.
 */
using Lorrotia.Core.Items;
using Lorrotia.Core.Localization;
using Lorrotia.Core.World;
using System.Text.Json.Serialization;

namespace Lorrotia.Core.Changes
{
    /// <summary>
    /// Gives a character an object they now own.
    /// </summary>
    public sealed record AddItem : WorldChange
    {
        public string Character { get; init; } = "";
        public required string Item { get; init; }
        public int Count { get; init; } = 1;
        public string Description { get; init; } = "";
        public ItemKind? Kind { get; init; }
        public bool? Equipped { get; init; }
        public string Condition { get; init; } = "";
        public string Notes { get; init; } = "";

        public override ChangeOutcome ApplyTo(WorldState world)
        {
            // If the lookup fails, its own outcome is returned unchanged and no inventory is
            // touched.
            if (!Lookup.Character(world, Character, out var who, out var fail))
                return fail;

            // The count must say at least one; a character cannot pick up nothing.
            if (string.IsNullOrWhiteSpace(Item) || Count < 1 || Count > 999)
                return ChangeOutcome.Rejected($"Bad item '{Item}' x{Count}.");

            // Add runs only after both checks pass, so a count of 0 or 1000 never reaches it.
            who.Inventory.Add(Item, Count, Description, Kind, Equipped, Condition, Notes);
            return ChangeOutcome.Shown(Loc.ItemPickedUp(world, who, Count, Item));
        }
    }
}
