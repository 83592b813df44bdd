namespace Lorrotia.Brain.Jobs;

/// <summary>
/// The built-in jobs, in register order: the world's first breath, the running
/// ledger, the player's notes, the chronicle, and the passing of the seasons.
/// </summary>
public static class StandardJobs
{
    /// <summary>
    /// Each call builds new instances, so two callers never receive the same job objects.
    /// </summary>
    public static IReadOnlyList<IBackgroundJob> Create() =>
    [
        new GenesisJob(),
        new StateKeeperJob(),
        new NotesJob(),
        new ChronicleJob(),
        new WorldPulseJob(),
    ];
}
