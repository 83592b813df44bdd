using Lorrotia.Core.Characters;
using Lorrotia.Core.Localization;
using Lorrotia.Core.World;
using System;
using System.Text.Json.Serialization;

namespace Lorrotia.Core.Changes
{
    /// <summary>
    /// Raises or lowers one of a character's vitals.
    /// The amount is clamped into the bar's range, so asking Health to fall by
    /// fifty from ten simply empties it rather than refusing.
    /// Only applies to a bar the character actually has.
    /// </summary>
    public sealed record AdjustVital : WorldChange
    {
        public string Character { get; init; } = "";
        public required VitalKind Vital { get; init; }

        /// <summary>Negative to wound or drain; positive to heal or restore.</summary>
        public required int Delta { get; init; }

        public override ChangeOutcome ApplyTo(WorldState world)
        {
            if (!Lookup.Character(world, Character, out var who, out var fail))
                return fail;

            var bar = who.Vital(Vital);
            if (bar == null)
                return ChangeOutcome.Rejected($"{who.Name} has no {Vital} bar.");

            // Limiting Delta to plus or minus Max keeps Current + delta inside Adjust from
            // overflowing on huge requests. For example, Max 20 and Delta -50 becomes -20.
            int moved = bar.Adjust(Math.Clamp(Delta, -bar.Max, bar.Max));

            // moved is the change actually made, not Delta. Zero means the bar was already at that
            // end, or Delta was zero.
            if (moved == 0)
                return ChangeOutcome.Hidden($"{who.Name}'s {Vital} is already at its limit.");

            return ChangeOutcome.Shown(Loc.VitalChanged(world, who, Vital, moved));
        }
    }
}
