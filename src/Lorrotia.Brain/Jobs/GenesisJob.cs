using System.Text;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;
using Lorrotia.Brain.Protocol;
using Lorrotia.Brain.Transport;

namespace Lorrotia.Brain.Jobs;

/// <summary>
/// One-off job: weave the world spine and anchor the player.
/// </summary>
public sealed class GenesisJob : IBackgroundJob
{
    /// <summary>Most changes applied from one reply.</summary>
    public const int MaxChanges = 12;

    public string Id => "genesis";
    public string Label => Loc.Pick("Weaving the world's fate", "编织世界命运");
    public BrainPhase Phase => BrainPhase.Genesis;

    /// <summary>Due until completed, once the player has acted at least once.</summary>
    public bool IsDue(JobContext c) => (c.World.Spine.NeedsGenesis
        || (!c.World.Spine.Initialized && c.World.Spine.CentralCrisis.Length == 0))
        && c.World.Journal.Entries.Any(e => e.Kind == EntryKind.Player);

    public JobPrompt? Prepare(JobContext c)
    {
        bool zh = Loc.IsChinese;
        WorldState world = c.World;

        StringBuilder sb = new();
        sb.AppendLine(c.Context.Build(world, includeSecrets: true));
        if (!string.IsNullOrWhiteSpace(world.Backdrop))
            sb.AppendLine(zh ? "# 开篇序幕\n" + world.Backdrop.Trim() + "\n" : "# OPENING BACKDROP\n" + world.Backdrop.Trim() + "\n");
        // Structure of famous opening chapters: hook DNA, clues that pay off, and foreshadowed
        // dread that the remaining sessions actually deliver.
        string guidance = c.Pack.Content.Reference.FormatChaptersForPrompt(
            ["strong-starts-hooks", "spiral-lore-clues", "fronts-grim-portents"], maxChars: 3800);
        if (guidance.Length > 0) sb.AppendLine(guidance).AppendLine();
        sb.AppendLine(c.Pack.Prompt("jobs/genesis"));

        return new JobPrompt(sb.ToString(), CoveredThroughSeq: world.Journal.LastSeq,
            CoveredMinute: world.Clock.TotalMinutes);
    }

    public string Apply(JobContext c, JobPrompt prompt, string reply)
    {
        bool zh = Loc.IsChinese;
        ChangesReply parsed = ReplyParser.ParseChanges(reply);
        WorldState world = c.World;
        List<WorldChange> changes = parsed.Changes
            .Select(ch => ch is SetSpine ? ch : WorldPulseJob.Sanitize(world, ch))
            .OfType<WorldChange>()
            .Take(MaxChanges)
            .ToList();

        IReadOnlyList<AppliedChange> applied = WorldChangeApplier.ApplyAll(world, changes);
        // Initialized flips even when nothing applied.
        world.Spine.Initialized = true;
        // Clearing both flags makes IsDue false, so an empty or useless reply does not cause the
        // job to repeat every turn.
        world.Spine.NeedsGenesis = false;

        // Only changes whose outcome applied are counted, so the summary can read "anchored" even
        // when the reply held changes.
        int count = applied.Count(a => a.Outcome.Applied);
        string summary = parsed.Summary.Length > 0 ? parsed.Summary : (zh ? "已立定世界主线。" : "World spine woven.");
        if (zh) return count == 0 ? summary + "（已锚定）" : $"{summary}（{count} 项变更）";
        string unit = count == 1 ? "" : "s";
        return count == 0 ? summary + " (anchored)" : $"{summary} ({count} change{unit})";
    }
}
