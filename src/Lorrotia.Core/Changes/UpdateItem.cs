/*
 * Holds two inventory changes. Each first looks up the target character and returns the lookup's
 * failure outcome if that fails. UpdateItem passes any supplied details to Inventory.Update and
 * reports quietly, while RemoveItem asks Inventory.Remove for a count and shows a localized
 * message. A false from either inventory call becomes a rejection.
 */
using Lorrotia.Core.Items;
using Lorrotia.Core.Localization;
using Lorrotia.Core.World;
using System.Text.Json.Serialization;

namespace Lorrotia.Core.Changes
{
    /// <summary>
    /// Changes how much is known about an object a character already has,
    /// without gaining or losing anything.
    /// </summary>
    public sealed record UpdateItem : WorldChange
    {
        public string Character { get; init; } = "";
        public required string Item { get; init; }
        /// <summary>
        /// These have no defaults, unlike AddItem's empty strings, so any detail not supplied
        /// reaches Update as null.
        /// </summary>
        public string NewName { get; init; }
        public string Description { get; init; }
        public ItemKind? Kind { get; init; }
        public bool? Equipped { get; init; }
        public string Condition { get; init; }
        public string Notes { get; init; }

        public override ChangeOutcome ApplyTo(WorldState world)
        {
            if (!Lookup.Character(world, Character, out var who, out var fail))
                return fail;

            if (string.IsNullOrWhiteSpace(Item) ||
                !who.Inventory.Update(Item, NewName, Description, Kind, Equipped, Condition, Notes))
                return ChangeOutcome.Rejected(who.Name + " has no '" + Item + "'.");

            // A blank or whitespace NewName falls back to the trimmed Item, so Item " rope " with
            // no NewName reports "rope".
            string itemName = string.IsNullOrWhiteSpace(NewName) ? Item.Trim() : NewName.Trim();
            return ChangeOutcome.Hidden($"Updated {itemName} for {who.Name}.");
        }
    }

    /// <summary>
    /// Takes an object away from a character.
    /// </summary>
    public sealed record RemoveItem : WorldChange
    {
        public string Character { get; init; } = "";
        public required string Item { get; init; }
        public int Count { get; init; } = 1;

        public override ChangeOutcome ApplyTo(WorldState world)
        {
            if (!Lookup.Character(world, Character, out var who, out var fail))
                return fail;

            // A false from Remove yields a rejection naming the count requested, such as "does not
            // have 3 rope".
            if (!who.Inventory.Remove(Item, Count))
                return ChangeOutcome.Rejected($"{who.Name} does not have {Count} {Item}.");

            return ChangeOutcome.Shown(Loc.ItemRemoved(world, who, Count, Item));
        }
    }
}
