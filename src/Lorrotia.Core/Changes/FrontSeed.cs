/*
 * Holds one front of the master plan, the same shape at genesis and for pivots, as init-only
 * properties whose Description attributes spell out the rules for each value. Only Title must be
 * set when the record is created; Id, Impulse, ImpendingDoom and PivotRule default to empty
 * strings and Portents to an empty list.
 */
using System.ComponentModel;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

/// <summary>Master-plan front seed, used both at genesis and for pivots.</summary>
public sealed record FrontSeed
{
    [Description("Stable slug id for this front, lower-case, like 'harbor_reckoning'. If a pivot reuses an existing stalled/inactive front id, it reactivates that front.")]
    public string Id { get; init; } = "";

    [Description("Title of the front — a named pressure, not an agenda.")]
    public required string Title { get; init; }

    [Description("Impulse: what this pressure always does when left alone — the move, not the goal.")]
    public string Impulse { get; init; } = "";

    [Description("Portents in order — things the party learns along the way, escalating. At least 2.")]
    public List<string> Portents { get; init; } = [];

    [Description("Impending doom if the party never intervenes — when the final portent lands.")]
    public string ImpendingDoom { get; init; } = "";

    [Description("What can end or transform this front, e.g. 'Frost fails, the squid shell cracks, or the rite becomes something else.'")]
    public string PivotRule { get; init; } = "";
}
