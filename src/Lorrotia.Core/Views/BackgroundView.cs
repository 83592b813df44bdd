namespace Lorrotia.Core.Views;

/// <summary>One background job the player can watch.</summary>
public sealed record JobLine(string Label, string Status, string Detail, double Seconds, DateTimeOffset At);

/// <summary>What the world is doing in the background right now.</summary>
public sealed record BackgroundView(
    bool Working,
    string? Current,
    IReadOnlyList<JobLine> Recent)
{
    /// <summary>
    /// One shared instance for when nothing runs: no current job, empty recent list.
    /// </summary>
    public static readonly BackgroundView Idle = new(false, null, []);
}
