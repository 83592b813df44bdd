/*
 * Audits the world after new narration and turns the model's reply into a small, limited set of
 * world changes. IsDue and Prepare both look at journal entries newer than the job's remembered
 * sequence, and both need at least one narration entry. Prepare builds a sectioned text prompt
 * from the current world state, then appends the packed state-keeper instructions. Apply parses
 * the reply, removes change kinds this job may not make, and caps the rest at MaxChanges. Only
 * visible inventory, coin and condition outcomes are written back to the journal.
 */
using System;
using System.Linq;
using System.Text;
using Lorrotia.Brain.Protocol;
using Lorrotia.Brain.Transport;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Characters;
using Lorrotia.Core.Items;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;

namespace Lorrotia.Brain.Jobs;

/// <summary>
/// Mechanical accounting after fiction moments. It does not write prose; it only observes
/// the latest journal entries and returns bounded world deltas.
/// </summary>
public sealed class StateKeeperJob : IBackgroundJob
{
    /// <summary>
    /// Used twice: it caps the parsed changes that Apply passes on, and it caps how many causal
    /// ledger entries the prompt lists.
    /// </summary>
    public const int MaxChanges = 10;
    /// <summary>
    /// The newest-turn transcript is cut to this many characters, keeping the end.
    /// </summary>
    public const int MaxTurnChars = 6000;

    public string Id => "stateKeeper";
    public string Label => Loc.Pick("Keeping the world ledger", "核对世界账本");
    public BrainPhase Phase => BrainPhase.StateKeeper;

    /// <summary>
    /// Player, roll and change entries alone do not make the job due; at least one narration entry
    /// newer than Memory.LastSeq is needed.
    /// </summary>
    public bool IsDue(JobContext c) => c.World.Journal.From(c.Memory.LastSeq + 1)
        .Any(x => x.Entry.Kind == EntryKind.Narration);

    public JobPrompt? Prepare(JobContext c)
    {
        var world = c.World;
        // The list is materialized so it can be checked here and read again by
        // AppendTurnAndChanges.
        var fresh = world.Journal.From(c.Memory.LastSeq + 1).ToList();
        // Repeats the IsDue test, so calling Prepare when the job is not due returns null rather
        // than an empty prompt.
        if (!fresh.Any(x => x.Entry.Kind == EntryKind.Narration)) return null;

        var player = world.Player;
        var place = world.LocationOf(player);

        var sb = new StringBuilder();
        // Sections are appended in a fixed order, with the instruction prompt last.
        AppendPlayerAndInventory(sb, player);
        AppendCurrentLocation(sb, world, place);
        AppendPeople(sb, world, place);
        AppendAlreadyKnown(sb, world);
        AppendThreadsAndFacts(sb, world);
        AppendSpineMemory(sb, world);
        AppendTurnAndChanges(sb, fresh);
        sb.AppendLine(c.Pack.Prompt("jobs/state-keeper"));

        // The journal's last sequence and the clock minutes are recorded when the prompt is built,
        // not when the reply arrives.
        return new JobPrompt(sb.ToString(), null, world.Journal.LastSeq, world.Clock.TotalMinutes);
    }

    public string Apply(JobContext c, JobPrompt prompt, string reply)
    {
        var chinese = Loc.IsChinese;
        var parsed = ReplyParser.ParseChanges(reply);
        // Time advances, note deletions and spine edits are dropped before the cap. With 14 parsed
        // changes of which 2 are AdvanceTime, 12 remain and the first 10 are applied.
        var changes = parsed.Changes
            .Where(ch => ch is not (AdvanceTime or DeleteNote or SetSpine))
            .Take(MaxChanges).ToList();

        var results = WorldChangeApplier.ApplyAll(c.World, changes);
        foreach (var r in results)
        {
            // Only outcomes that were both applied and visible, and only for item, coin and
            // condition changes, become Change journal entries stamped with the current clock.
            if (r.Outcome is { Applied: true, Visible: true } && r.Change is AddItem or RemoveItem or AdjustCoins or AddCondition or RemoveCondition)
            {
                c.World.Journal.Add(c.World.Clock.TotalMinutes, EntryKind.Change, r.Outcome.Message);
            }
        }
        // Runs once, after every change and its journal line have been handled.
        c.World.NoticeSurroundings();
        // Counts applied outcomes of any kind, including those not written to the journal.
        var applied = results.Count(a => a.Outcome.Applied);
        // An empty parsed summary falls back to a fixed ledger-checked line.
        var summary = parsed.Summary.Length > 0
            ? parsed.Summary
            : chinese ? "账本已核对。" : "Ledger checked.";
        // Appends the applied count with English pluralization. For example, 1 gives "Ledger
        // checked. (1 update)", 3 gives "(3 updates)" and 0 gives " (no updates)".
        return chinese
            ? (applied == 0 ? summary + "（无变更）" : $"{summary}（{applied} 项更新）")
            : (applied == 0 ? summary + " (no updates)" : $"{summary} ({applied} update{(applied == 1 ? "" : "s")})");
    }

    private static void AppendPlayerAndInventory(StringBuilder sb, Character p)
    {
        var chinese = Loc.IsChinese;
        sb.AppendLine(chinese ? "# 玩家与随身物品" : "# PLAYER & INVENTORY");
        sb.AppendLine(chinese ? $"{p.Name} [{p.Id}] — 称号：{Or(p.Title)}，目标：{Or(p.Goal)}" : $"{p.Name} [{p.Id}] — title: {Or(p.Title)}, goal: {Or(p.Goal)}");
        // Vitals are printed as current/max pairs. The line is skipped entirely when the player
        // has no vitals.
        if (p.Vitals.Count > 0)
            sb.AppendLine((chinese ? "状态槽：" : "Vitals: ") + string.Join(", ", p.Vitals.Select(v => $"{Loc.VitalLabel(v.Key)} {v.Value.Current}/{v.Value.Max}")));
        sb.AppendLine((chinese ? "附着状态：" : "Conditions: ") + JoinOrNone(p.Conditions));
        sb.AppendLine((chinese ? "钱币：" : "Coins: ") + p.Inventory.Coins);
        // An empty inventory prints "none" on the same line instead of an empty list.
        if (p.Inventory.Items.Count == 0)
        {
            sb.AppendLine(chinese ? "物品：无" : "Items: none");
        }
        else
        {
            sb.AppendLine(chinese ? "物品：" : "Items:");
            foreach (var i in p.Inventory.Items) sb.AppendLine($"- {FormatItem(i)}");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Builds something like "Name (count: 2, kind: ..., equipped: false)". Condition, description
    /// and notes are appended only when they are not blank.
    /// </summary>
    private static string FormatItem(ItemStack i)
    {
        var chinese = Loc.IsChinese;
        var bits = new System.Collections.Generic.List<string>
        {
            (chinese ? "数量：" : "count: ") + i.Count,
            (chinese ? "类别：" : "kind: ") + i.Kind.ToString().ToLowerInvariant(),
            (chinese ? "已装备：" : "equipped: ") + i.Equipped.ToString().ToLowerInvariant()
        };
        if (!string.IsNullOrWhiteSpace(i.Condition)) bits.Add((chinese ? "状况：" : "condition: ") + i.Condition);
        if (!string.IsNullOrWhiteSpace(i.Description)) bits.Add((chinese ? "描述：" : "description: ") + i.Description);
        if (!string.IsNullOrWhiteSpace(i.Notes)) bits.Add((chinese ? "备注：" : "notes: ") + i.Notes);
        return i.Name + " (" + string.Join(", ", bits) + ")";
    }

    private static void AppendCurrentLocation(StringBuilder sb, WorldState world, Location? place)
    {
        var chinese = Loc.IsChinese;
        sb.AppendLine(chinese ? "# 当前地点" : "# CURRENT LOCATION");
        // Without a location, the section shows "(unknown)" plus a blank line and stops there.
        if (place is null) { sb.AppendLine(chinese ? "（未知）" : "(unknown)").AppendLine(); return; }
        sb.AppendLine($"[{place.Id}] {place.Name}: {place.Description}");
        sb.AppendLine((chinese ? "现场景物：" : "Features: ") + JoinOrNone(place.Features));
        sb.AppendLine((chinese ? "变化记录：" : "StateNotes: ") + JoinOrNone(place.StateNotes));
        // An exit whose id has no matching location shows the raw id as its name. Its note is
        // attached only when present and not blank.
        var exits = place.Exits.Select(id =>
        {
            var name = world.Locations.GetValueOrDefault(id)?.Name ?? id;
            return place.ExitNotes.TryGetValue(id, out var note) && !string.IsNullOrWhiteSpace(note)
                ? $"{name} [{id}] ({note})" : $"{name} [{id}]";
        }).ToList();
        sb.AppendLine((chinese ? "出口：" : "Exits: ") + (exits.Count == 0 ? (chinese ? "无" : "none") : string.Join("; ", exits)));
        // Lists non-blank exit notes whose key is not among the place's exits, so those notes are
        // still shown.
        var danglingNotes = place.ExitNotes
            .Where(kv => !place.Exits.Contains(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            .Select(kv => $"{world.Locations.GetValueOrDefault(kv.Key)?.Name ?? kv.Key} [{kv.Key}]: {kv.Value}")
            .ToList();
        if (danglingNotes.Count > 0)
            sb.AppendLine((chinese ? "其余出口说明：" : "Other exitNotes: ") + string.Join("; ", danglingNotes));
        sb.AppendLine();
    }

    private static void AppendPeople(StringBuilder sb, WorldState world, Location? place)
    {
        var chinese = Loc.IsChinese;
        // The list keeps insertion order. The seen set makes the first section that adds a
        // character decide where that character appears.
        var ordered = new System.Collections.Generic.List<Character>();
        var seen = new System.Collections.Generic.HashSet<string>();
        void Add(System.Collections.Generic.IEnumerable<Character> chars)
        {
            foreach (var ch in chars)
                if (ch is not null && ch.Id != world.PlayerId && seen.Add(ch.Id)) ordered.Add(ch);
        }
        // Priority order: NPCs at the current place, then met people, then rumored people, then
        // every remaining character. The result lists all non-player characters exactly once.
        if (place is not null) Add(world.NpcsAt(place.Id));
        Add(world.Known.People.Select(id => world.Characters.GetValueOrDefault(id)));
        Add(world.Known.RumoredPeople.Select(id => world.Characters.GetValueOrDefault(id)));
        Add(world.Characters.Values);

        sb.AppendLine(chinese ? "# 在场与已知人物" : "# PEOPLE IN SCENE & KNOWN PEOPLE");
        if (ordered.Count == 0) { sb.AppendLine(chinese ? "（无）" : "(none)").AppendLine(); return; }
        foreach (var n in ordered)
        {
            var here = world.Locations.GetValueOrDefault(n.LocationId)?.Name ?? n.LocationId;
            sb.AppendLine(chinese
                ? $"- [{n.Id}] {n.Name} — 身份：{Or(n.Role)}，地点：{here} [{n.LocationId}]，" +
                  $"好感：{n.Disposition}，信任：{n.Trust}，承诺：{JoinOrNone(n.Promises)}，" +
                  $"已知情报：{JoinOrNone(n.KnownFacts)}，记忆：{JoinOrNone(n.Memories)}"
                : $"- [{n.Id}] {n.Name} — role: {Or(n.Role)}, location: {here} [{n.LocationId}], " +
                  $"disposition: {n.Disposition}, trust: {n.Trust}, promises: {JoinOrNone(n.Promises)}, " +
                  $"knownFacts: {JoinOrNone(n.KnownFacts)}, memories: {JoinOrNone(n.Memories)}");
            // Secrets go on an indented line only for characters that have some. The label tells
            // the model not to copy them into known facts or notes.
            if (n.Secrets.Count > 0)
                sb.AppendLine((chinese ? "  SECRET（仅作上下文参考，绝不抄进 knownFacts 或 notes）：" : "  SECRET (context only, never copy into knownFacts or notes): ") + string.Join("; ", n.Secrets));
        }
        sb.AppendLine();
    }

    private static void AppendAlreadyKnown(StringBuilder sb, WorldState world)
    {
        var chinese = Loc.IsChinese;
        sb.AppendLine(chinese ? "# 已知范围" : "# ALREADY KNOWN");
        sb.AppendLine((chinese ? "已结识人物：" : "Met people: ") + JoinOrNone(world.Known.People));
        sb.AppendLine((chinese ? "耳闻人物：" : "Rumored people: ") + JoinOrNone(world.Known.RumoredPeople));
        sb.AppendLine((chinese ? "已造访地点：" : "Visited places: ") + JoinOrNone(world.Known.Places));
        sb.AppendLine((chinese ? "耳闻地点：" : "Rumored places: ") + JoinOrNone(world.Known.RumoredPlaces));
        sb.AppendLine();
    }

    private static void AppendThreadsAndFacts(StringBuilder sb, WorldState world)
    {
        var chinese = Loc.IsChinese;
        // Only open threads are listed. Each one shows just its last note, found with the ^1
        // index.
        var threads = world.Threads.Where(t => t.Status == ThreadStatus.Open).ToList();
        sb.AppendLine(chinese ? "# 公开线索与未完事务" : "# OPEN THREADS");
        if (threads.Count == 0) sb.AppendLine(chinese ? "（无）" : "(none)");
        foreach (var t in threads)
            sb.AppendLine($"- [{t.Id}] {t.Title}{(t.Offstage ? (chinese ? " [幕后]" : " [offstage]") : "")}{(t.Notes.Count > 0 ? " — " + (chinese ? "近况：" : "latest: ") + t.Notes[^1] : "")}");
        sb.AppendLine();
        sb.AppendLine(chinese ? "# 既定事实" : "# ESTABLISHED FACTS");
        if (world.Facts.Count == 0) sb.AppendLine(chinese ? "（无）" : "(none)");
        // Facts are written as key: value pairs in the collection's enumeration order.
        foreach (var (key, value) in world.Facts) sb.AppendLine($"- {key}: {value}");
        sb.AppendLine();
    }

    private static void AppendSpineMemory(StringBuilder sb, WorldState world)
    {
        var chinese = Loc.IsChinese;
        // Clues that are already revealed are left out.
        var clues = world.Spine.Clues.Where(cl => !cl.Revealed).ToList();
        sb.AppendLine(chinese ? "# 未揭晓的浮动线索" : "# UNREVEALED FLOATING CLUES");
        if (clues.Count == 0) sb.AppendLine(chinese ? "（无）" : "(none)");
        foreach (var cl in clues) sb.AppendLine($"- [{cl.Id}] {cl.Truth}");
        sb.AppendLine();
        sb.AppendLine(chinese ? "# 因果蝴蝶账本" : "# CAUSAL BUTTERFLY LEDGER");
        if (world.Spine.CausalLedger.Count == 0) sb.AppendLine(chinese ? "（无）" : "(none)");
        // Only the last MaxChanges ledger entries are shown. Each is marked paid off, or pending
        // with its payoff text.
        foreach (var l in world.Spine.CausalLedger.TakeLast(MaxChanges))
            sb.AppendLine($"- [{l.Id}] {l.Cause} -> {l.Effect}{(l.PaidOff ? (chinese ? " [已兑现]" : " [paid off]") : (chinese ? " [待兑现：" + Or(l.PendingPayoff) + "]" : " [pending: " + Or(l.PendingPayoff) + "]"))}");
        sb.AppendLine();
    }

    /// <summary>
    /// Splits the fresh entries into two parts: a transcript of narration, player and roll text,
    /// and a list of change texts that were already applied.
    /// </summary>
    private static void AppendTurnAndChanges(StringBuilder sb, System.Collections.Generic.List<(int Seq, JournalEntry Entry)> fresh)
    {
        var chinese = Loc.IsChinese;
        var turn = new StringBuilder();
        var changes = new System.Collections.Generic.List<string>();
        foreach (var (_, e) in fresh)
        {
            // Entry kinds other than Change, Narration, Player and Roll are ignored.
            if (e.Kind == EntryKind.Change) changes.Add(e.Text);
            else if (e.Kind is EntryKind.Narration or EntryKind.Player or EntryKind.Roll)
            {
                // Player lines get a "> " prefix, rolls get a roll tag, and narration gets no tag.
                // Every entry is followed by a blank line.
                var tag = e.Kind switch
                {
                    EntryKind.Player => "> ",
                    EntryKind.Roll => chinese ? "[检定] " : "[roll] ",
                    _ => ""
                };
                turn.AppendLine($"{tag}{e.Text}").AppendLine();
            }
        }
        var turnText = turn.ToString();
        sb.AppendLine(chinese ? "# 最新回合" : "# NEWEST TURN");
        // Keeps the tail, so a 7500-character transcript loses its first 1500 characters and the
        // newest text stays.
        sb.AppendLine(turnText.Length > MaxTurnChars ? turnText[^MaxTurnChars..] : turnText);
        sb.AppendLine(chinese ? "# 本回合已应用的变更" : "# CHANGES ALREADY APPLIED THIS TURN");
        sb.AppendLine(changes.Count == 0 ? (chinese ? "（无）" : "(none)") : string.Join("\n", changes.Select(c => "- " + c)));
        sb.AppendLine();
    }

    /// <summary>
    /// Null, empty or whitespace strings print as the localized word for none.
    /// </summary>
    private static string Or(string? s) => string.IsNullOrWhiteSpace(s) ? (Loc.IsChinese ? "无" : "none") : s!;
    private static string JoinOrNone(System.Collections.Generic.IEnumerable<string> items)
    {
        // Blank entries are removed first. A list containing only blanks therefore also prints as
        // none.
        var list = items.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        return list.Count == 0 ? (Loc.IsChinese ? "无" : "none") : string.Join("; ", list);
    }
}
