using Lorrotia.Brain.Protocol;
using Lorrotia.Brain.Transport;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Rules;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;

namespace Lorrotia.Brain.Turns;

/// <summary>What happened this turn.</summary>
public sealed record TurnResult(PlayerAction Action, IntentReply Intent, IReadOnlyList<CheckResult> Rolls,
    NarrationReply Narration, IReadOnlyList<AppliedChange> Changes, string? Error = null)
{
    /// <summary>Changes the game refused to apply.</summary>
    public IEnumerable<AppliedChange> Rejected => Changes.Where(c => !c.Outcome.Applied);

    /// <summary>Wall-clock time the intent call took.</summary>
    public TimeSpan IntentTime { get; init; }
    /// <summary>Wall-clock time of the streaming prose call.</summary>
    public TimeSpan NarrateTime { get; init; }
    /// <summary>Wall-clock time for the whole turn end to end.</summary>
    public TimeSpan TotalTime { get; init; }
}

/// <summary>
/// Runs player actions through the brain: interpret, roll, narrate.
/// </summary>
public sealed class TurnEngine
{
    private WorldState          world;
    private readonly WorldBrain brain;
    private readonly IRandom    random;
    private readonly Action?    progress;   // fired as the streamed draft grows

    public TurnEngine(WorldState world, WorldBrain brain, IRandom random, Action? progress = null)
    {
        this.world    = world;
        this.brain    = brain;
        this.random   = random;
        this.progress = progress;
    }

    public WorldBrain Brain => brain;

    private const int MinMinutesPerTurn = 1;
}
