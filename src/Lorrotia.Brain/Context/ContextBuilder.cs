using System.Text;
using Lorrotia.Core.Characters;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;

namespace Lorrotia.Brain.Context;

/// <summary>Builds the storyteller's briefing from the current world state. Everything an LLM
/// needs is here: the scene, every character in it, the facts already established, open
/// threads, and the recent shape of what has happened. It is rebuilt per turn and kept compact
/// because it recurs on every call. NPC secrets are included when requested — the DM needs them to
/// drive the story.</summary>
public sealed class ContextBuilder
{
    public int RecentStoryChars { get; init; } = 6000;
    public int MaxFacts { get; init; } = 60;
    public int MaxOtherPeople { get; init; } = 20;
    public int MemoriesPerNpc { get; init; } = 6;
    public int MaxNotes { get; init; } = 25;

    /// <summary>How many of the most recent chapters are told in full; older ones collapse to
    /// title + description. The chronicle holds the detail, so this costs only compactness.</summary>
    public int FullChapters { get; init; } = 6;

    public string Build(WorldState world, bool includeSecrets = true)
    {
        // The language is read on every build, so a switch takes effect on the next briefing.
        var zh = Core.Localization.Loc.IsChinese;
        var player = world.Player;
        var loc = world.LocationOf(player);

        var sb = new StringBuilder();
        sb.AppendLine(zh ? "# 世界：" + world.Name : "# WORLD: " + world.Name).AppendLine(world.Premise.Trim()).AppendLine();
        sb.AppendLine(zh
            ? "# 时间\n" + world.Clock.Label + "\n"
            : "# TIME\n" + world.Clock.Label + "\n");

        sb.AppendLine(zh ? "# 当前场景" : "# SCENE");
        if (loc is null)
        {
            sb.AppendLine(zh ? "（玩家所在之处尚未明确，请通过 move 变更安置其位置。）" : "(The player is nowhere known. Place them with a move change.)");
        }
        else
        {
            sb.AppendLine($"{loc.Name} [{loc.Id}]: {loc.Description}");
            if (loc.Features.Count > 0) sb.AppendLine((zh ? "现场景物：" : "Things here: ") + string.Join("; ", loc.Features));
            if (loc.StateNotes.Count > 0) sb.AppendLine((zh ? "近期变化：" : "Recent changes here: ") + string.Join("; ", loc.StateNotes));

            // An exit to a location missing from Locations still shows its raw id, so the
            // storyteller can refer to it.
            var exitNames = loc.Exits.Select(id => (world.Locations.GetValueOrDefault(id)?.Name ?? id) + " [" + id + "]");
            sb.AppendLine((zh ? "出口：" : "Exits: ") + string.Join(", ", exitNames.DefaultIfEmpty(zh ? "暂无已知出口" : "none known")));
            if (loc.ExitNotes.Count > 0)
            {
                // 户外的样子必须跟得上时间：DM 据此描写走哪里、远近。
                var notes = loc.ExitNotes.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                    .Select(kv => $"{world.Locations.GetValueOrDefault(kv.Key)?.Name ?? kv.Key} [{kv.Key}]: {kv.Value}");
                var joined = string.Join("; ", notes);
                // If every exit note is blank, the header is suppressed rather than printed with
                // nothing after it.
                if (joined.Length > 0) sb.AppendLine((zh ? "出口说明：" : "Exit notes: ") + joined);
            }
            var neighbourChanges = loc.Exits.Select(id => world.Locations.GetValueOrDefault(id))
                .OfType<Core.World.Location>()
                .Where(l => l.StateNotes.Count > 0)
                .Select(l => $"{l.Name} [{l.Id}]: {string.Join(", ", l.StateNotes.TakeLast(2))}")
                .ToList();
            if (neighbourChanges.Count > 0) sb.AppendLine((zh ? "相邻动静：" : "Exit changes: ") + string.Join("; ", neighbourChanges));
        }

        sb.AppendLine().AppendLine(zh ? "# 玩家角色（“你”）" : "# PLAYER CHARACTER (\"you\")");
        AppendSheet(sb, player, includeSecrets, isPlayer: true);
        AppendUrgentCues(sb, player);

        // With no known location, nobody counts as present, so every non-player falls through to
        // the elsewhere list.
        var here = loc is null ? new List<Character>() : world.NpcsAt(loc.Id).ToList();
        sb.AppendLine().AppendLine(zh ? "# 在场人物" : "# PEOPLE HERE");
        if (here.Count == 0) sb.AppendLine(zh ? "旁无他人。" : "Nobody else.");
        foreach (var c in here)
        {
            AppendSheet(sb, c, includeSecrets, isPlayer: false);
            sb.AppendLine();
        }

        // NPCs elsewhere: the DM must know where they are and what they are doing or the
        // story contradicts itself.
        var distant = world.Characters.Values
            .Where(c => c.Id != player.Id && !here.Contains(c))
            .Take(MaxOtherPeople)
            .ToList();
        if (distant.Count > 0)
        {
            sb.AppendLine(zh ? "# 他处人物（正在幕后各自行动）" : "# PEOPLE ELSEWHERE (they keep pursuing their goals off-screen)");
            foreach (var c in distant)
            {
                var where = world.Locations.GetValueOrDefault(c.LocationId)?.Name ?? c.LocationId;
                var line = new StringBuilder(zh ? $"- {c.Name} [{c.Id}] 位于 {where}。目标：{Or(c.Goal)}" : $"- {c.Name} [{c.Id}] at {where}. Goal: {Or(c.Goal)}");
                if (!string.IsNullOrWhiteSpace(c.Role)) line.Append((zh ? " | 身份：" : " | Role: ") + c.Role);
                if (c.Promises.Count > 0) line.Append((zh ? " | 承诺：" : " | Promises: ") + string.Join("; ", c.Promises));
                if (c.Memories.Count > 0) line.Append((zh ? " | 记得：" : " | Remembers: ") + string.Join("; ", c.Memories.TakeLast(2)));
                if (includeSecrets)
                {
                    // A neutral 0/0 attitude is left out to keep the line short. Any non-zero
                    // value prints both numbers.
                    if (c.Disposition != 0 || c.Trust != 0)
                        line.Append(zh
                            ? $" | 态度：好感 {c.Disposition}，信任 {c.Trust}"
                            : $" | Attitude: disp {c.Disposition}, trust {c.Trust}");
                    if (c.Secrets.Count > 0) line.Append((zh ? " | 秘密：" : " | SECRET: ") + string.Join("; ", c.Secrets));
                }
                sb.AppendLine(line.ToString());
            }
            sb.AppendLine();
        }

        if (world.Facts.Count > 0)
        {
            sb.AppendLine(zh ? "# 既定事实（切勿违背）" : "# ESTABLISHED FACTS (never contradict these)");
            // Only the first MaxFacts facts, in the order Facts enumerates, are shown; the rest
            // are left out of the briefing.
            foreach (var (subject, text) in world.Facts.Take(MaxFacts)) sb.AppendLine($"- {subject}: {text}");
            sb.AppendLine();
        }

        AppendPlayerNotes(sb, world);

        // Offstage threads are excluded here; they appear only in the secret section below, so a
        // briefing without secrets never mentions them.
        var open = world.Threads.Where(t => t.Status == ThreadStatus.Open && !t.Offstage).ToList();
        if (open.Count > 0)
        {
            sb.AppendLine(zh ? "# 已知线索（玩家知情）" : "# OPEN THREADS (player knows)");
            foreach (var t in open) sb.AppendLine($"- {t.Title} [{t.Id}]" + (t.Notes.Count > 0 ? " — " + (zh ? "近况：" : "latest: ") + t.Notes[^1] : ""));
            sb.AppendLine();
        }

        if (includeSecrets)
        {
            // DM-only plots that are NOT yet in play. The storyteller sees them so it can
            // foreshadow them through clues and never contradicts how they stand. Kept as a
            // separate section so the model knows the difference between "this may happen
            // later" (here) and "this is happening now".
            var offstage = world.Threads.Where(t => t.Status == ThreadStatus.Open && t.Offstage).ToList();
            if (offstage.Count > 0)
            {
                sb.AppendLine(zh ? "# 幕后暗线（仅限 DM 知晓——只通过线索暗示，绝不当面道破）" : "# OFFSTAGE PLOTS (storyteller only — hint through clues, never announce)");
                foreach (var t in offstage) sb.AppendLine($"- {t.Title} [{t.Id}]" + (t.Notes.Count > 0 ? " — " + (zh ? "近况：" : "latest: ") + t.Notes[^1] : ""));
                sb.AppendLine();
            }

            // 剧情主轴（仅 DM）：危机/危机推进器/环境压力/浮动线索/因果账本。
            AppendSpine(sb, world);
        }

        // The story so far, told as chapters. Recent ones in full (so the storyteller stays
        // consistent with them), older ones collapsed to a line.
        AppendChapters(sb, world);

        // What the story has been so far, in chronological order (oldest first), because the
        // storyteller writes *continuing* a sequence — it has to read what came before.
        sb.AppendLine(zh ? "# 近期故事（按时间由旧到新）" : "# RECENT STORY (oldest first)");
        sb.AppendLine(RecentStory(world));

        return sb.ToString();
    }

    /// <summary>Renders the player journal so the storyteller references the player's own
    /// record of the world instead of contradicting it. Notes are ordered pinned-first, then
    /// recipes, then newest, capped at <see cref="MaxNotes"/>.</summary>
    private void AppendPlayerNotes(StringBuilder sb, WorldState world)
    {
        var zh = Core.Localization.Loc.IsChinese;
        var shown = world.Notes
            .Where(n => n.Category != Core.Story.NoteCategory.Archive)
            .OrderByDescending(n => n.Pinned).ThenByDescending(n => n.Category == Core.Story.NoteCategory.Recipe).ThenByDescending(n => n.Minute)
            .Take(MaxNotes)
            .ToList();
        if (shown.Count == 0) return;
        sb.AppendLine(zh ? "# 玩家笔记与配方（玩家亲手记下的内容）" : "# PLAYER NOTES & RECIPES (what the player has written down)");
        foreach (var n in shown)
        {
            // The category label is the lower-cased enum name in both languages.
            var cat = n.Category.ToString().ToLowerInvariant();
            var pin = n.Pinned ? (zh ? " [已置顶]" : " [pinned]") : "";
            var extra = n.Category == Core.Story.NoteCategory.Recipe && n.Ingredients.Count > 0
                ? (zh ? "（所需材料：" + string.Join("、", n.Ingredients) + "）" : " (Needs: " + string.Join(", ", n.Ingredients) + ")")
                : "";
            sb.AppendLine($"- ({cat}){pin} [{n.Id}] {n.Title}: {n.Text}{extra}");
        }
        sb.AppendLine();
    }

    /// <summary>Surfaces any vital that has fallen low as a sensory cue the storyteller
    /// should weave into description — never as numbers.</summary>
    private static void AppendUrgentCues(StringBuilder sb, Character player)
    {
        var zh = Core.Localization.Loc.IsChinese;
        var cues = new List<string>();
        foreach (var kind in Enum.GetValues<VitalKind>())
        {
            if (!player.Vitals.TryGetValue(kind, out var v) || v.Max <= 0) continue;
            // Flag anything at or below 30% of max (at least 1) as urgent.
            if (v.Current > Math.Max(1, v.Max * 3 / 10)) continue;
            // Each "when Current == 0" arm must stay above the plain arm for the same vital, or
            // the plain arm would also catch zero. Kinds not listed map to "" and are dropped
            // below.
            var cue = kind switch
            {
                VitalKind.Health when v.Current == 0 => zh ? "伤重垂危：几乎丧失行动能力、摇摇欲坠，若无救治或搀扶难以照常行动。" : "Health critical: incapacitated, collapsed, near death — cannot act normally without help or treatment.",
                VitalKind.Health => zh ? "身负重伤：伤口仍在渗血作痛，剧烈动作会扯痛伤处。" : "Badly wounded: hurt and bleeding; sharp effort pains them.",
                VitalKind.Stamina when v.Current == 0 => zh ? "体力耗竭：四肢发软打颤，勉强才站得住脚。" : "Stamina spent: utterly drained, trembling, barely able to stay upright.",
                VitalKind.Stamina => zh ? "疲惫不堪：呼吸发沉、浑身乏力，急需歇脚喘息。" : "Exhausted and winded: heavy-limbed, needing rest soon.",
                VitalKind.Food when v.Current == 0 => zh ? "饥肠辘辘：腹中空虚发晕，浑身冒虚汗。" : "Starving: hollow-bellied and dizzy from want of food.",
                VitalKind.Food => zh ? "饥饿难耐：胃里阵阵作响发紧，急需进食。" : "Sharp hunger: stomach gnawing with need of food.",
                VitalKind.Water when v.Current == 0 => zh ? "极度干渴：嘴唇干裂、嗓子像冒烟，一阵阵发晕。" : "Parched: cracked lips, dry throat, light-headed from lack of water.",
                VitalKind.Water => zh ? "口干舌燥：咽喉干涩发紧，急需干净饮水。" : "Dry-mouthed thirst: parched throat needing clean water soon.",
                _ => ""
            };
            if (cue.Length > 0) cues.Add(cue);
        }
        if (player.Conditions.Count > 0) cues.Add(zh ? "当前身体状态：" + string.Join("、", player.Conditions) + "。" : "Active conditions: " + string.Join(", ", player.Conditions) + ".");
        if (cues.Count == 0) return;
        sb.AppendLine().AppendLine(zh ? "# 紧迫感官提示（自然融入描写，切勿直白报数值）" : "# URGENT SENSORY CUES (weave into prose, never state numbers)");
        foreach (var cue in cues) sb.AppendLine($"- {cue}");
    }

    /// <summary>Renders the chronicle, spending tokens on recency: the latest
    /// <see cref="FullChapters"/> chapters with their full synopsis, and every older one as a
    /// one-line title + description.</summary>
    private void AppendChapters(StringBuilder sb, WorldState world)
    {
        var zh = Core.Localization.Loc.IsChinese;
        var chapters = world.Chronicle.Chapters;
        if (chapters.Count == 0) return;
        sb.AppendLine(zh ? "# 前情章节（已写成的故事书，按顺序）" : "# THE STORY SO FAR (chapters already told, oldest first)");
        // Example: with 10 chapters and FullChapters 6, fullFrom is 4, so indexes 0–3 get one line
        // and 4–9 add their synopsis. With 6 or fewer chapters every one is full; FullChapters 0
        // collapses all.
        var fullFrom = Math.Max(0, chapters.Count - FullChapters);
        for (var i = 0; i < chapters.Count; i++)
        {
            var c = chapters[i];
            sb.AppendLine(i < fullFrom
                ? $"{c.Number}. {c.Title} — {c.Description}"
                : $"{c.Number}. {c.Title} — {c.Description}\n{c.Synopsis}");
        }
        sb.AppendLine();
    }

    private void AppendSheet(StringBuilder sb, Character c, bool includeSecrets, bool isPlayer)
    {
        var zh = Core.Localization.Loc.IsChinese;
        var identity = string.Join(zh ? "、" : ", ",
    new[] { c.Ancestry, c.Background, c.Class }.Where(s => s.Length > 0));
        sb.AppendLine(zh ? $"{c.Name} [{c.Id}] — {identity}，{c.Level}级。{c.Description}" : $"{c.Name} [{c.Id}] — {identity}, level {c.Level}. {c.Description}");

        // Abilities show as the first three letters of the enum name, upper-cased (Strength
        // becomes STR). An ability name shorter than three characters would throw here.
        var abilities = string.Join(" ", c.Abilities.Select(a => a.Key.ToString()[..3].ToUpperInvariant() + " " + a.Value));
        sb.AppendLine((zh ? "属性：" : "Abilities: ") + abilities);
        if (c.Proficiencies.Count > 0) sb.AppendLine((zh ? "擅长技能：" : "Skilled in: ") + string.Join(", ", c.Proficiencies));

        if (c.Vitals.Count > 0)
            sb.AppendLine((zh ? "状态槽：" : "Vitals: ") + string.Join(", ", c.Vitals.Select(v => $"{Core.Localization.Loc.VitalLabel(v.Key)} {v.Value.Current}/{v.Value.Max}")));
        if (c.Conditions.Count > 0) sb.AppendLine((zh ? "附着状态：" : "Conditions: ") + string.Join(", ", c.Conditions));
        if (isPlayer)
        {
            // The player's own body, in plain words first — so the storyteller knows how the
            // player feels without ever being handed a number.
            var feel = DescribePhysicalState(c, zh);
            if (feel.Length > 0) sb.AppendLine((zh ? "身体近况（白话，勿报数值）：" : "State in plain words (never state numbers): ") + feel);
        }
        // Item descriptions are printed only for the player's own inventory; NPC items show name,
        // kind, state and count only.
        var items = c.Inventory.Items.Select(i => FormatItem(i, isPlayer)).ToList();
        sb.AppendLine(zh
            ? $"携带物：{(items.Count == 0 ? "空无一物" : string.Join("; ", items))}；钱币 {c.Inventory.Coins}"
            : $"Carrying: {(items.Count == 0 ? "nothing" : string.Join("; ", items))}; coins {c.Inventory.Coins}");

        if (c.Goal.Length > 0) sb.AppendLine((zh ? "目标：" : "Goal: ") + c.Goal);
        if (c.Traits.Count > 0) sb.AppendLine((zh ? "性格特征：" : "Traits: ") + string.Join("; ", c.Traits));
        if (!isPlayer && !string.IsNullOrWhiteSpace(c.Role)) sb.AppendLine((zh ? "身份：" : "Role: ") + c.Role);
        if (!isPlayer && c.Promises.Count > 0) sb.AppendLine((zh ? "承诺：" : "Promises: ") + string.Join("; ", c.Promises));
        if (!isPlayer && c.KnownFacts.Count > 0) sb.AppendLine((zh ? "玩家已知情报：" : "Known to player: ") + string.Join("; ", c.KnownFacts));
        if (includeSecrets && c.Secrets.Count > 0) sb.AppendLine((zh ? "SECRET（仅限 DM 知晓，须通过剧情自然泄密）：" : "SECRET (storyteller only, reveal through play): ") + string.Join("; ", c.Secrets));
        // The memory cap also applies to the player's sheet, despite the name.
        if (c.Memories.Count > 0) sb.AppendLine((zh ? "过往记忆：" : "Remembers: ") + string.Join("; ", c.Memories.TakeLast(MemoriesPerNpc)));
        if (!isPlayer && includeSecrets)
        {
            sb.AppendLine(zh
                ? $"对玩家好感：{c.Disposition}（-100 仇恨 … 100 挚爱）"
                : $"Feeling toward player: {c.Disposition} (-100 hate … 100 love)");
            sb.AppendLine(zh
                ? $"对玩家信任：{c.Trust}（-100 猜忌 … 100 推心置腹）"
                : $"Trust toward player: {c.Trust} (-100 distrustful … 100 confiding)");
        }
    }

    private static string FormatItem(Core.Items.ItemStack i, bool includeDescription = false)
    {
        var parts = new List<string> { i.Count == 1 ? i.Name : $"{i.Name} x{i.Count}" };
        if (i.Kind != Core.Items.ItemKind.Gear) parts.Add("[" + Core.Localization.Loc.ItemKindLabel(i.Kind) + "]");
        if (i.Equipped) parts.Add(Core.Localization.Loc.IsChinese ? "[已装备]" : "[equipped]");
        if (!string.IsNullOrWhiteSpace(i.Condition)) parts.Add("(" + i.Condition + ")");
        var head = string.Join(" ", parts);
        return includeDescription && !string.IsNullOrWhiteSpace(i.Description) ? head + " — " + i.Description.Trim() : head;
    }

    /// <summary>A character's body described in plain words — the same raw data rendered as
    /// the character would *feel* it. Used for the player's own persona card so the storyteller
    /// always knows the vitals BY DESCRIPTION. Uses each vital's level to pick words; never
    /// emits a digit.</summary>
    private static string DescribePhysicalState(Character c, bool zh)
    {
        var s = new List<string>();
        if (c.Vitals.TryGetValue(VitalKind.Health, out var h) && h.Max > 0)
        {
            // These bands differ from the 30% urgent-cue rule: health at exactly 0.3 of max still
            // reads "badly wounded", and anything above 0.85 reads "uninjured". The Max > 0 guard
            // keeps the ratio finite.
            var f = (double)h.Current / h.Max;
            s.Add(f <= 0.3 ? (zh ? "伤势沉重" : "badly wounded") : f <= 0.85 ? (zh ? "带伤瘀痛" : "bruised and scraped") : (zh ? "身体无伤" : "uninjured"));
        }
        if (c.Vitals.TryGetValue(VitalKind.Stamina, out var st) && st.Max > 0)
        {
            var f = (double)st.Current / st.Max;
            s.Add(f <= 0.35 ? (zh ? "力乏气喘" : "winded and heavy-limbed") : f <= 0.75 ? (zh ? "旅途疲乏" : "road-tired") : (zh ? "体力充沛" : "steady-footed"));
        }
        if (c.Vitals.TryGetValue(VitalKind.Food, out var hu) && hu.Max > 0)
        {
            var f = (double)hu.Current / hu.Max;
            // Food and water above 0.55 of max add no words at all, so a well-fed player's line
            // mentions only health and stamina.
            if (f <= 0.3) s.Add(zh ? "饥肠辘辘" : "gnawed by hunger"); else if (f <= 0.55) s.Add(zh ? "腹中渐空" : "empty-bellied");
        }
        if (c.Vitals.TryGetValue(VitalKind.Water, out var th) && th.Max > 0)
        {
            var f = (double)th.Current / th.Max;
            if (f <= 0.35) s.Add(zh ? "嗓干口渴" : "dry-throated and parched"); else if (f <= 0.55) s.Add(zh ? "略感口渴" : "thirsty");
        }
        foreach (var cond in c.Conditions) if (!string.IsNullOrWhiteSpace(cond)) s.Add(cond.Trim());
        return string.Join(zh ? "、" : ", ", s);
    }

    /// <summary>The journal of things that have happened, returned oldest first. The newest
    /// entries are taken first until the character budget is spent, then put back in
    /// chronological order, because the storyteller writes the *next* part of a sequence and
    /// needs to read the timeline the way it unfolded.</summary>
    private string RecentStory(WorldState world)
    {
        var zh = Core.Localization.Loc.IsChinese;
        var chunks = new List<string>();
        var used = 0;

        // Newest first, so the budget keeps the most recent entries. Only entries inside the
        // chronicle's current chapter are in view: the chapters already cover the past.
        foreach (var e in world.Journal.From(world.Chronicle.FirstLiveSeq).Select(x => x.Entry).Reverse())
        {
            // Entries of any other kind are skipped before the budget check, so they cost nothing.
            switch (e.Kind)
            {
                case EntryKind.Prologue:
                case EntryKind.Narration:
                case EntryKind.Player:
                case EntryKind.Roll:
                    break;
                default:
                    continue;
            }

            // Narration carries no prefix; it is the bulk of the text, and the other kinds are
            // labelled to set them apart from it.
            var entry = e.Kind == EntryKind.Prologue ? (zh ? "序幕：" : "PROLOGUE: ") + e.Text
                        : e.Kind == EntryKind.Player ? (zh ? "玩家：" : "PLAYER: ") + e.Text
                        : e.Kind == EntryKind.Roll ? (zh ? "检定：" : "ROLL: ") + e.Text
                        : e.Text;
            // The budget check only applies once one entry is kept, so the newest entry always
            // appears even if it alone exceeds RecentStoryChars. The loop breaks rather than
            // skips, so one long entry hides every older one, however short. With 5,800 used of
            // 6,000, a 300-character entry ends the scan.
            if (used + entry.Length > RecentStoryChars && chunks.Count > 0) break;
            chunks.Add(entry);
            used += entry.Length;
        }

        // Flip back to chronological order: oldest first, newest last.
        chunks.Reverse();
        return chunks.Count == 0
            ? (zh ? "（故事尚未开始。）" : "(The story has not started yet.)")
            : string.Join("\n\n", chunks);
    }

    /// <summary>Story spine for the storyteller (DM-only, never shown raw to the player). Gives
    /// the DM a firm story to run every turn: the central crisis, the Front portent track (with
    /// the exact next portent to deliver), the environment, the floating clues it must keep
    /// surfacing, and the butterfly-effect ledger.</summary>
    private static void AppendSpine(StringBuilder sb, WorldState world)
    {
        var zh = Core.Localization.Loc.IsChinese;
        var spine = world.Spine;
        var fronts = spine.ActiveFronts.ToList();
        if (spine.CentralCrisis.Length > 0 || spine.Environment.Count > 0 || fronts.Count > 0)
        {
            sb.AppendLine(zh ? "# 核心主线与活跃危机（仅限 DM 知晓——坚实主轴；绝不当面说破，绝不熄火冷场）" : "# MASTER PLAN & ACTIVE FRONTS (storyteller only — firm spine; never state outright, never let fizzle)");
            if (spine.CentralCrisis.Length > 0) sb.AppendLine((zh ? "核心危机：" : "Central crisis: ") + spine.CentralCrisis);
            if (spine.PlayerAnchor.Length > 0) sb.AppendLine((zh ? "玩家羁绊：" : "Player bond: ") + spine.PlayerAnchor);
            if (spine.Environment.Count > 0) sb.AppendLine((zh ? "环境压力：" : "Environment: ") + string.Join("; ", spine.Environment.Select(kv => kv.Key + ": " + kv.Value)));
            foreach (var f in fronts)
            {
                // A front whose step has reached or passed its portent count has nothing left to
                // foreshadow, so its doom becomes the next beat. Example: 3 portents at step 3
                // shows the doom, or the fallback text if the doom is empty.
                var next = f.CurrentStep < f.Portents.Count ? f.Portents[f.CurrentStep]
                         : f.ImpendingDoom.Length > 0 ? f.ImpendingDoom : (zh ? "灾厄迫在眉睫" : "Doom imminent");
                sb.AppendLine(zh
                    ? $"- [{f.Id}] {f.Title} — 冲动：{Or(f.Impulse)} | 进度 {f.CurrentStep}/{f.Portents.Count} | 下一征兆：{next} | 终局灾厄：{Or(f.ImpendingDoom)} | 防熄火转折：{Or(f.PivotRule)}"
                    : $"- [{f.Id}] {f.Title} — Impulse: {Or(f.Impulse)} | Step {f.CurrentStep}/{f.Portents.Count} | NEXT PORTENT: {next} | Doom: {Or(f.ImpendingDoom)} | Anti-fizzle pivot: {Or(f.PivotRule)}");
            }
            sb.AppendLine();
        }
        // Only five unrevealed clues are shown per turn, taken in the order Spine.Clues holds
        // them.
        var clues = spine.Clues.Where(c => !c.Revealed).Take(5).ToList();
        if (clues.Count > 0)
        {
            sb.AppendLine(zh ? "# 玩家引导——浮动线索（三线索原则：自然放入玩家探查的人或物中；绝不藏在失败检定之后）" : "# PLAYER GUIDANCE — FLOATING CLUES (Three-Clue Rule: drop 1 organically into whatever the player inspects or whoever they talk to; never hide behind a failed roll)");
            foreach (var c in clues)
            {
                var hints = c.SurfaceHints.Count > 0 ? (zh ? " | 浮现方式：" : " | Ways to surface: ") + string.Join("; ", c.SurfaceHints) : "";
                var from = c.FrontId.Length > 0 ? (zh ? "（危机：" : " (front: ") + c.FrontId + (zh ? "）" : ")") : "";
                sb.AppendLine($"- [{c.Id}]{from} {c.Truth}{hints}");
            }
            sb.AppendLine();
        }
        // false sorts before true, so pending ripples come before paid-off ones, each group newest
        // first. Only 8 are shown.
        var ledger = spine.CausalLedger.OrderBy(l => l.PaidOff).ThenByDescending(l => l.Minute).Take(8).ToList();
        if (ledger.Count > 0)
        {
            sb.AppendLine(zh ? "# 因果记忆——蝴蝶效应账本（已种下的前因与尚未落地的余波）" : "# CAUSAL MEMORY — BUTTERFLY LEDGER (past ripples that compound forward)");
            foreach (var l in ledger)
            {
                var tag = l.PaidOff ? (zh ? "[已兑现]" : "[paid off]") : (zh ? "[待兑现后果：" + Or(l.PendingPayoff) + "]" : "[PENDING PAYOFF: " + Or(l.PendingPayoff) + "]");
                sb.AppendLine($"- [{l.Id}] {l.Cause} -> {l.Effect} {tag}");
            }
            sb.AppendLine();
        }
        // This section appears only after the spine's stall counter reaches StallThresholdTurns.
        // Below that, nothing is added.
        if (spine.TurnsSinceShift >= WorldSpine.StallThresholdTurns)
        {
            // Firm anti-fizzle directive, surfaced when the story has been slow.
            sb.AppendLine(zh ? "# 反停滞升级指令" : "# ANTI-STALL ESCALATION REQUIRED");
            sb.AppendLine(zh
                ? $"故事已连续 {spine.TurnsSinceShift} 回合没有重大剧情推进。务必在本回合将一条活跃危机征兆、浮动线索或待兑现的蝴蝶效应直接带入当前场景。"
                : $"It has been {spine.TurnsSinceShift} turns without a major story shift. Bring an active Front portent, floating clue, or pending butterfly payoff directly into the player's current scene on this turn.");
            sb.AppendLine();
        }
    }

    /// <summary>
    /// An empty string becomes "unknown" so a field never renders as a bare label. A null string
    /// would throw on Length.
    /// </summary>
    private static string Or(string s) => s.Length > 0 ? s : (Core.Localization.Loc.IsChinese ? "未知" : "unknown");
}
