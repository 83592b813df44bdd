using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

public static class WorldChangeApplier
{
    /// <summary>
    /// Applies changes in order. A change that fails with an argument, operation,
    /// or missing-key error is rejected with its reason instead.
    /// </summary>
    public static IReadOnlyList<AppliedChange> ApplyAll(WorldState world, IEnumerable<WorldChange> changes)
    {
        var results = new List<AppliedChange>();
        foreach (var change in changes)
        {
            ChangeOutcome outcome;
            // Other exception types escape ApplyAll, and the results gathered so far are not
            // returned.
            try
            {
                outcome = change.ApplyTo(world);
            }
            catch (Exception exception)
                when (exception is ArgumentException or InvalidOperationException or KeyNotFoundException)
            {
                outcome = ChangeOutcome.Rejected($"{change.GetType().Name} failed: {exception.Message}");
            }

            // Each change gets exactly one entry, in input order, whether applied or rejected.
            results.Add(new AppliedChange(change, outcome));
        }
        return results;
    }
}
