namespace Lorrotia.Core.Changes;

/// <summary>
/// Only Shown makes an outcome visible; Hidden applies without showing, and Rejected is never
/// applied or visible.
/// </summary>
public sealed record ChangeOutcome(bool Applied, string Message, bool Visible)
{
    public static ChangeOutcome Shown(string message) => new(true, message, true);
    public static ChangeOutcome Hidden(string message) => new(true, message, false);
    public static ChangeOutcome Rejected(string message) => new(false, message, false);
}

/// <summary>
/// One entry of the change log: the change that was requested, paired with what
/// the world actually did.
/// </summary>
public sealed record AppliedChange(WorldChange Change, ChangeOutcome Outcome);
