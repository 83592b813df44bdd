namespace Lorrotia.Brain.Turns;

/// <summary>How a player action originated.</summary>
public enum ActionSource
{
    /// <summary>
    /// As value 0, Typed is what an unassigned ActionSource reads as.
    /// </summary>
    Typed,
    Clicked,
    Hotkey,
    Opening
}
