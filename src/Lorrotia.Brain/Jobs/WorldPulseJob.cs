/*
 * Decides when the offstage world should advance, then asks a model to advance it. The prompt
 * combines the full world context with secrets, recent player and change journal entries, a seeded
 * dice catalyst, reference chapters and the pack's world-pulse prompt. Apply parses the reply into
 * world changes and passes each through Sanitize, so only effects away from the player's location
 * survive. It then caps the list, applies it and returns a short summary. Prepare reports the
 * journal sequence and clock minute its prompt covered through the returned JobPrompt.
 */
using System.Text;
using Lorrotia.Brain.Packs;
using Lorrotia.Brain.Protocol;
using Lorrotia.Brain.Transport;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Characters;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Rules;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;

namespace Lorrotia.Brain.Jobs;

/// <summary>
/// The world's quiet life: roll a Grim Portents catalyst + DM twist, trace butterfly ripples from recent
/// player actions, and propose a few changes that push fronts / moves NPCs / seeds clues backstage —
/// without ever dragging what the player is doing on screen. It never generates a narrative line of its own.
/// </summary>
public sealed class WorldPulseJob : IBackgroundJob
{
    /// <summary>
    /// The cap is applied after sanitizing, so dropped changes do not use up any of the six slots.
    /// </summary>
    public const int MaxChanges = 6;

    /// <summary>
    /// Per-pack tuning, looked up under this job's Id.
    /// </summary>
    public sealed class Settings : JobSettingsBase
    {
        public int EveryTurns { get; init; } = 3;
        public int MinMinutes { get; init; } = 45;
    }

    public string Id => "worldPulse";
    public string Label => Loc.Pick("The world moves on", "世界悄然推移");
    public BrainPhase Phase => BrainPhase.WorldPulse;

    public bool IsDue(JobContext c)
    {
        var s = c.Pack.JobSettings<Settings>(Id);
        long elapsed = c.World.Clock.TotalMinutes - c.Memory.LastMinute;
        // Both thresholds must hold: with defaults, 3 turns but only 30 minutes elapsed is not
        // due.
        bool cadence = c.Memory.TurnsSince >= s.EveryTurns && elapsed >= s.MinMinutes;
        // A stalled spine overrides the cadence regardless of minutes, but still needs at least
        // one turn since the last pulse.
        bool stalled = c.World.Spine.TurnsSinceShift >= WorldSpine.StallThresholdTurns && c.Memory.TurnsSince >= 1;
        return cadence || stalled;
    }

    public JobPrompt Prepare(JobContext c)
    {
        bool cn = Loc.IsChinese;
        var world = c.World;
        long elapsed = world.Clock.TotalMinutes - c.Memory.LastMinute;
        // Secrets are included so the model can move hidden fronts and facts consistently.
        var sb = new StringBuilder()
            .AppendLine(c.Context.Build(world, includeSecrets: true))
            .AppendLine(cn
                ? $"# 流逝时间\n距离上次世界推移又过去了约 {elapsed} 分钟游戏时间。\n"
                : $"# ELAPSED\nAbout {elapsed} minutes of game time since the world last moved.\n");

        // What the player (and prose) actually did since the last pulse — bounded, dossier-style.
        var acts = world.Journal.From(c.Memory.LastSeq + 1)
            .Where(x => x.Entry.Kind is EntryKind.Player or EntryKind.Change).ToList();
        // The whole section is omitted when nothing happened since the last pulse.
        if (acts.Count > 0)
        {
            sb.AppendLine(cn
                ? "# 自上次推演以来的玩家行动与变更（由此推演蝴蝶效应涟漪）"
                : "# PLAYER ACTIONS & CHANGES SINCE LAST PULSE (trace butterfly ripples from these)");
            // Only the newest 12 entries are listed, so with 20 entries the 8 oldest are left out;
            // the sequence number is discarded.
            foreach (var (_, e) in acts.TakeLast(12))
                sb.AppendLine($"- [{e.Kind.ToString().ToLowerInvariant()}] {e.Text}");
            sb.AppendLine();
        }

        sb.AppendLine(cn ? "# 已掷出的世界变数（必须响应）" : "# ROLLED D&D WORLD CATALYST (mandatory seed)");
        sb.AppendLine(RollCatalyst(world));
        sb.AppendLine();

        // Chapter text is capped at 3600 characters and skipped entirely when it comes back empty.
        string references = c.Pack.Content.Reference.FormatChaptersForPrompt(
            ["fronts-grim-portents", "factions-butterfly", "random-events-catalysts"], maxChars: 3600);
        if (references.Length > 0) sb.AppendLine(references).AppendLine();

        sb.AppendLine(c.Pack.Prompt("jobs/world-pulse"));

        // Coverage is taken at prepare time, so entries journaled while the model runs fall
        // outside this pulse's range.
        return new JobPrompt(sb.ToString(), State: null,
            CoveredThroughSeq: world.Journal.LastSeq, CoveredMinute: world.Clock.TotalMinutes);
    }

    public string Apply(JobContext c, JobPrompt prompt, string reply)
    {
        bool cn = Loc.IsChinese;
        var parsed = ReplyParser.ParseChanges(reply);
        var world = c.World;

        // The pulse may only move the universe out of the spotlight — sanitize, then cap.
        var changes = parsed.Changes
            .Select(change => Sanitize(world, change))
            .OfType<WorldChange>()
            .Take(MaxChanges)
            .ToList();

        var applied = WorldChangeApplier.ApplyAll(world, changes);
        // Only changes whose outcome reports Applied are counted, not everything submitted.
        int did = applied.Count(a => a.Outcome.Applied);
        string summary = parsed.Summary.Length > 0 ? parsed.Summary : (cn ? "世界往前迈了一步。" : "The world moved on.");
        // English pluralizes on the count: one applied change gives "(1 change)", three give "(3
        // changes)".
        return cn ? (did == 0 ? $"{summary}（无变更）" : $"{summary}（{did} 项变更）")
                  : (did == 0 ? $"{summary} (no changes)" : $"{summary} ({did} change{(did == 1 ? "" : "s")})");
    }

    /// <summary>A d20 catalyst plus a small DM twist pair, deterministic from the world (Grim Portents + reference cores).</summary>
    public static string RollCatalyst(WorldState world)
    {
        bool cn = Loc.IsChinese;
        // Seed mixes world seed, clock and journal size, wrapping on overflow. Seed 7 at minute
        // 100 with 5 entries gives (7*31+100)*31+5 = 9832. The same world state always rolls the
        // same result, while a new entry or a clock advance changes it.
        var rng = new SeededRandom(unchecked((world.Seed * 31 + (int)world.Clock.TotalMinutes) * 31 + world.Journal.Count));
        int power = rng.Between(1, 20), twist = rng.Between(1, 6);
        // Bands by d20: up to 5 ripple, 6–10 front step, 11–14 regional shift, 15–17 offstage
        // collision, anything higher a wildcard arrival.
        string catalyst = power switch
        {
            <= 5 => cn ? "蝴蝶效应兑现 — 沿着玩家近期的某个举动或未兑现因果链，推进其幕后连锁影响（用 butterfly 与幕后 set_fact）。" : "Butterfly Ripple Payoff — trace a consequence from recent player actions or an unresolved CausalLink and advance its off-screen effect (record/update via butterfly + offstage facts).",
            <= 10 => cn ? "危机征兆推进 — 某条被忽略的活跃危机推进下一步不祥征兆（用 advance_front；若已受阻或完结则用 pivot_front）。" : "Grim Portent Step — an ignored active StoryFront advances its next portent step (use advance_front; if blocked or fulfilled, use pivot_front).",
            <= 14 => cn ? "区域与环境异动 — 天候、潮汐、封锁、短缺、恐慌或流言在周边蔓延（用 set_environment 与幕后 update_location）。" : "Environmental / Regional Shift — weather, tide, blockade, shortage, panic, or rumor escalates across the region (use set_environment + offstage update_location).",
            <= 17 => cn ? "幕后势力/人物碰撞 — 两方不在场的人物或派系为各自目标发生冲突、交易或交换秘密（move / update_relationship / remember）。" : "Off-Screen Faction / NPC Collision — two offstage characters or factions clash, strike a deal, or trade secrets toward their goals (move / update_relationship / remember).",
            _ => cn ? "意外变数降临 — 陌生人、赏金猎手、沉船残骸、信使或异兆出现在核心危机关联的幕后地点（add_character / set_fact / clue）。" : "Wildcard Arrival / Catalyst — a stranger, bounty hunter, shipwreck, messenger, or omen enters an offstage location tied to the CentralCrisis (add_character / set_fact / clue)."
        };
        // The default arm covers 6 and any other value outside 1–5.
        string twistText = twist switch
        {
            1 => cn ? "在邻近地带留下目击者或风声" : "leaves behind a witness or rumor in an adjacent place",
            2 => cn ? "推高物价或封锁某条幕后通路" : "raises prices or locks an offstage route",
            3 => cn ? "迫使某位幕后 NPC 转移去向" : "forces an offstage NPC to relocate",
            4 => cn ? "留下供玩家日后撞见的新浮动线索" : "creates a new floating clue the player can stumble upon",
            5 => cn ? "把无辜者或有用之人拖入险境" : "puts someone innocent or useful in danger",
            _ => cn ? "让窃窃私语酿成迫在眉睫的公开紧张局势" : "turns a quiet rumor into urgent public tension"
        };
        return cn ? $"d20={power}, d6={twist} -> {catalyst}（余波变数：{twistText}）。" : $"d20={power}, d6={twist} -> {catalyst} (Twist: {twistText}).";
    }

    /// <summary>
    /// Drops a change unless it's safely offstage, coerces "don't reveal it yourself" clue reveals, and
    /// marks thread updates offstage unless they touch an existing onstage thread.
    /// </summary>
    internal static WorldChange? Sanitize(WorldState world, WorldChange change)
    {
        string here = world.Player.LocationId;
        // True only for a known character who is neither the player nor at the player's location;
        // unknown names fail.
        bool Away(string who) => world.FindCharacter(who) is { } ch && ch.Id != world.PlayerId && ch.LocationId != here;

        switch (change)
        {
            case MoveCharacter m:
                // Both ends must be offstage: the mover is away and the destination resolves to a
                // known location other than the player's.
                if (Away(m.Character) && world.FindLocation(m.Location)?.Id is { } arrival && arrival != here)
                    return m;

                return null;
            case Remember r:
                return Away(r.Character) ? r : null;
            case UpdateRelationship u:
                // The known-fact field is cleared so the update cannot hand a fact to the player's
                // knowledge.
                return Away(u.Character) ? u with { AddKnownFact = "" } : null; // npc↔npc beliefs only
            case AddCharacter a when CanAddOrUpdateOffstageCharacter(world, a, here):
                return a;
            // A location update must name a known place that is not where the player stands.
            case UpdateLocation u when !string.IsNullOrWhiteSpace(u.Location)
                && world.FindLocation(u.Location)?.Id is { } touchedLocation && touchedLocation != here:
                return u;
            // These kinds carry no spotlight check and pass through unchanged.
            case SetFact:
            case AddLocation:
            case AdvanceFront:
            case PivotFront:
            case SetEnvironment:
            case RecordButterfly:
                return change;
            case ManageClue k:
                // The clue is kept but forced unrevealed, so it must still be found in play.
                return k with { Revealed = false, RevealedHow = "" }; // the player finds it, not the game
            case UpdateThread t:
                return SanitizeThread(world, t);
        }

        // Any change kind not matched above is dropped.
        return null;
    }

    private static bool CanAddOrUpdateOffstageCharacter(
        WorldState world, AddCharacter add, string playerLocationId)
    {
        // A pulse arrival must land in a known location other than the player's.
        if (add.Location.Length == 0 || world.FindLocation(add.Location)?.Id is not { } location
            || location == playerLocationId) return false;

        // The id is the slug of Id, or of Name when Id is empty, so "Old Mara" becomes "old_mara".
        // An existing character with that id is allowed only if not the player and not with the
        // player.
        string id = Slug(add.Id.Length > 0 ? add.Id : add.Name);
        return id.Length > 0 && (!world.Characters.TryGetValue(id, out var existing)
            || (existing.Id != world.PlayerId && existing.LocationId != playerLocationId));
    }

    /// <summary>
    /// Keeps an update to an existing onstage thread as is; any other thread update is marked offstage.
    /// </summary>
    private static UpdateThread? SanitizeThread(WorldState world, UpdateThread t)
    {
        string slug = Slug(t.Id);
        // A thread id that slugs to nothing is dropped.
        if (slug.Length == 0) return null;
        bool exists = world.Threads.Any(x => x.Id == slug);
        // Lookup uses the slug, but the original update is returned. It stays as is only for an
        // existing onstage thread; new or already-offstage threads are flagged offstage.
        return exists && !world.Threads.First(x => x.Id == slug).Offstage ? t : t with { Offstage = true };
    }

    private static string Slug(string text)
    {
        // Letters and digits are kept, while space, hyphen and underscore become underscores and
        // every other character is removed.
        var chars = text.Trim().ToLowerInvariant().Select(ch =>
            char.IsLetterOrDigit(ch) ? ch : ch is ' ' or '-' or '_' ? '_' : '\0').Where(ch => ch != '\0');
        // Splitting on underscores collapses runs and trims the ends: " Iron--Gate! " becomes
        // "iron__gate" and then "iron_gate".
        return string.Join('_', new string(chars.ToArray()).Split('_', StringSplitOptions.RemoveEmptyEntries));
    }
}
