using Lorrotia.Brain.Transport;

namespace Lorrotia.Brain.Jobs;

/// <summary>
/// A background-work job: `Prepare` builds the prompt, a model call produces
/// a reply, and `Apply` writes the result into the game.
/// </summary>
public interface IBackgroundJob
{
    /// <summary>Stable identifier of the job.</summary>
    string Id { get; }
    /// <summary>Human-readable label.</summary>
    string Label { get; }
    /// <summary>The brain phase this job runs as.</summary>
    BrainPhase Phase { get; }

    /// <summary>True when this job should run for the given context.</summary>
    bool IsDue(JobContext context);

    /// <summary>Builds the prompt payload from <paramref name="context"/>; null when there is nothing to do.</summary>
    JobPrompt? Prepare(JobContext context);

    /// <summary>Applies the model's reply to the game.</summary>
    string Apply(JobContext context, JobPrompt prompt, string reply);
}
