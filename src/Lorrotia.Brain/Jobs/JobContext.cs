using Lorrotia.Brain.Context;
using Lorrotia.Brain.Packs;
using Lorrotia.Core.Localization;
using Lorrotia.Core.World;
using Lorrotia.Brain.Transport;

namespace Lorrotia.Brain.Jobs;

/// <summary>The world state plus the services a job's prompt needs.</summary>
public sealed record JobContext(WorldState World, WorldPack Pack, ContextBuilder Context, JobMemory Memory);

/// <summary>What to say for one call, plus the range the call covered.</summary>
/// <remarks>
/// The coverage moves the job's cursor once the reply is applied;
/// <see cref="State"/> is opaque to the scheduler and round-trips back into
/// <see cref="IBackgroundJob.Apply"/>.
/// </remarks>
public sealed record JobPrompt(
    string User,
    object? State = null,
    int CoveredThroughSeq = -1,
    long CoveredMinute = 0);

/// <summary>A background job the scheduler may discard: Apply throws this.</summary>
public sealed class JobRejected(string message) : Exception(message);

/// <summary>The cursor state a job tracks between turns.</summary>
public sealed class JobMemory
{
    /// <summary>Journal seq the job has covered through.</summary>
    public int LastSeq { get; set; } = -1;

    /// <summary>In-world minute the job has covered through.</summary>
    public long LastMinute { get; set; }

    /// <summary>Turns since the job last applied a reply.</summary>
    public int TurnsSince { get; set; }
}
