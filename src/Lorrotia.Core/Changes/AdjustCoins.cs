using Lorrotia.Core.Localization;
using Lorrotia.Core.World;
using System.Text.Json.Serialization;

namespace Lorrotia.Core.Changes
{
    /// <summary>
    /// Hands a character some coin.
    /// Works for a negative amount too -- paying for something -- but is refused
    /// if it would go below zero, so a character cannot go into debt by accident.
    /// </summary>
    public sealed record AdjustCoins : WorldChange
    {
        public string Character { get; init; } = "";
        public required int Delta { get; init; }

        public override ChangeOutcome ApplyTo(WorldState world)
        {
            if (!Lookup.Character(world, Character, out var who, out var fail))
                return fail;

            // This is checked before Coins changes, so a refusal leaves the purse as it was. For
            // example, 5 coins with Delta -8 is refused, while Delta -5 leaves exactly zero.
            if (who.Inventory.Coins + Delta < 0)
                return ChangeOutcome.Rejected($"{who.Name} cannot pay {-Delta} coins.");

            who.Inventory.Coins += Delta;
            return ChangeOutcome.Shown(Loc.CoinsChanged(world, who, Delta));
        }
    }
}
