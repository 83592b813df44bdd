/*
 * Runs one player turn against a shared WorldState. It records the action in the journal, asks the
 * brain to interpret it (skipped for the opening), and resolves each requested check with the
 * injected random source. It then streams the narration into a single journal entry that is
 * revised as the text grows, advances the clock, applies the narration's world changes and logs
 * the visible ones. TurnResult bundles the action, intent, rolls, narration, changes and timings.
 * Any failure other than cancellation is logged as a warning and returned as a TurnResult carrying
 * the error message.
 */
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
    /// <summary>
    /// Invoked after each streamed partial, once the journal already holds the newer text.
    /// </summary>
    private readonly Action?    progress;   // fired as the streamed draft grows

    public TurnEngine(WorldState world, WorldBrain brain, IRandom random, Action? progress = null)
    {
        this.world    = world;
        this.brain    = brain;
        this.random   = random;
        this.progress = progress;
    }

    public WorldBrain Brain => brain;

    /// <summary>Plays one action: record it, interpret it, roll its checks, narrate, pass time and apply
    /// the narration's changes. A failed storyteller call leaves the Warning line and a turn with no actions.</summary>
    public async Task<TurnResult> RunAsync(PlayerAction action, CancellationToken ct)
    {
        var total = System.Diagnostics.Stopwatch.StartNew();
        bool opening = action.Source == ActionSource.Opening;
        // The opening is logged as a System entry, so it never appears as something the player
        // said.
        world.Journal.Add(world.Clock.TotalMinutes, opening ? EntryKind.System : EntryKind.Player, action.Text);
        IntentReply intent = new();
        List<CheckResult> rolls = [];
        TimeSpan intentTime = TimeSpan.Zero, narrateTime = TimeSpan.Zero;
        // -1 means no narration entry exists yet; the stream callback sets this to the journal
        // sequence of the entry it creates.
        int narrationSeq = -1;
        try
        {
            // The opening skips the intent call, so intent stays the empty default and no checks
            // are rolled.
            if (!opening)
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                intent = await brain.InterpretAsync(world, action, ct);
                intentTime = watch.Elapsed;
            }
            foreach (CheckRequest check in intent.Checks)
            {
                // A check naming a character the world cannot find is rolled for the player
                // instead.
                CheckResult roll = CheckResolver.Resolve(world.FindCharacter(check.Character) ?? world.Player, check, random);
                rolls.Add(roll);
                world.Journal.Add(world.Clock.TotalMinutes, EntryKind.Roll, roll.Summary);
            }

            var narrateWatch = System.Diagnostics.Stopwatch.StartNew();
            NarrationReply narration = await brain.NarrateAsync(world, action, intent, rolls, ct, partial =>
            {
                // The first partial creates the entry; later partials revise that same entry, so
                // the journal shows one growing passage.
                if (narrationSeq < 0)
                {
                    world.Journal.Add(world.Clock.TotalMinutes, EntryKind.Narration, partial);
                    narrationSeq = world.Journal.LastSeq;
                }
                else world.Journal.Revise(narrationSeq, partial);
                progress?.Invoke();
            });
            narrateTime = narrateWatch.Elapsed;
            // If no partial ever arrived, the final narration is added now; otherwise the streamed
            // entry is replaced with the final text and image.
            if (narrationSeq < 0)
            {
                world.Journal.Add(world.Clock.TotalMinutes, EntryKind.Narration, narration.Narration, narration.Image);
            }
            else
            {
                world.Journal.Entries[narrationSeq] = world.Journal.Entries[narrationSeq] with { Text = narration.Narration, Image = narration.Image };
            }

            // Each turn moves the clock at least one minute: an intent of 0 minutes advances 1,
            // and 15 advances 15.
            world.Clock.Advance(Math.Max(intent.Minutes, MinMinutesPerTurn));
            // The clock moves first, so change entries carry the post-turn time.
            IReadOnlyList<AppliedChange> changes = WorldChangeApplier.ApplyAll(world, narration.Changes);
            // Rejected or invisible changes get no journal line but are still returned in
            // TurnResult.Changes.
            foreach (AppliedChange applied in changes.Where(c => c.Outcome is { Applied: true, Visible: true }))
            {
                world.Journal.Add(world.Clock.TotalMinutes, EntryKind.Change, applied.Outcome.Message);
            }
            world.NoticeSurroundings();
            world.Spine.TurnsSinceShift++;
            return new TurnResult(action, intent, rolls, narration, changes)
            {
                IntentTime = intentTime, NarrateTime = narrateTime, TotalTime = total.Elapsed
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The player entry, roll entries and any streamed draft added before the failure stay
            // in the journal.
            world.Journal.Add(world.Clock.TotalMinutes, EntryKind.Warning,
                Loc.Pick("The storyteller lost the thread. Try that again.", "叙事者一时断了思绪，请再试一次。"));
            return new TurnResult(action, intent, rolls, new NarrationReply(), [], ex.Message)
            {
                IntentTime = intentTime, NarrateTime = narrateTime, TotalTime = total.Elapsed
            };
        }
    }

    private const int MinMinutesPerTurn = 1;
}
