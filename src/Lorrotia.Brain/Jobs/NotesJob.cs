/*
 * Builds the prompt that asks a model to update the player's notebook after new story text, then
 * applies the model's reply to the world. IsDue and Prepare both look at journal entries after the
 * memory's LastSeq and need at least one narration entry. Prepare writes sections for the player,
 * location, inventory, people, places, existing notes and the newest turn, then appends the pack's
 * notes instructions. Apply parses the reply into world changes, applies them and returns a short
 * summary. Every text is chosen by Loc.IsChinese at the time of each call.
 */
using System.Text;
using Lorrotia.Brain.Protocol;
using Lorrotia.Core;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Characters;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;
using Lorrotia.Core.Views;
using Lorrotia.Brain.Transport;

namespace Lorrotia.Brain.Jobs;

/// <summary>
/// Keeps the player's notebook: the newest turn, what the player carries,
/// the people and places known, and the notes already on record.
/// </summary>
public sealed class NotesJob : IBackgroundJob
{
    /// <summary>
    /// Cap in characters on the newest-turn text. Prepare keeps only the tail of anything longer.
    /// </summary>
    public const int MaxTurnChars = 6000;

    public string Id => "notes";

    public string Label => Loc.Pick("Writing in my notes", "整理随身笔记");

    public BrainPhase Phase => BrainPhase.Notes;

    // A page to turn once there is something on it.
    public bool IsDue(JobContext c) =>
        c.World.Journal.From(c.Memory.LastSeq + 1).Any(x => x.Entry.Kind == EntryKind.Narration);

    public JobPrompt? Prepare(JobContext c)
    {
        bool zh = Loc.IsChinese;
        WorldState world = c.World;

        var fresh = world.Journal.From(c.Memory.LastSeq + 1)
            .Where(x => x.Entry.Kind is EntryKind.Narration or EntryKind.Player
                                     or EntryKind.Change)
            .ToList();

        // Player and change entries alone never produce a prompt, which matches IsDue's narration
        // check.
        if (!fresh.Any(x => x.Entry.Kind == EntryKind.Narration)) return null;

        var player = world.Player;
        var here = world.LocationOf(player);
        var sb = new StringBuilder();
        string comma = zh ? "、" : ", ";
        // Empty parts are dropped so no separator dangles. For example, "", "sailor" and "rogue"
        // join to "sailor, rogue".
        string identity = string.Join(comma, new[] { player.Ancestry, player.Background, player.Class }
            .Where(s => s.Length > 0));
        sb.AppendLine(zh
            ? $"# 我\n{player.Name} — {identity}。目标：{player.Goal}\n"
            : $"# ME\n{player.Name} — {identity}. Goal: {player.Goal}\n");
        // When the player has no location, the name falls back to unknown and the id brackets
        // print empty, as "[]".
        sb.AppendLine(zh
            ? $"# 我所在之处\n{here?.Name ?? Loc.UnknownPlace} [{here?.Id}]\n"
            : $"# WHERE I AM\n{here?.Name ?? "unknown"} [{here?.Id}]\n");
        AppendInventory(sb, player);
        AppendPeople(sb, world);
        AppendPlaces(sb, world);
        AppendNotes(sb, world);
        sb.AppendLine(zh ? "# 最新回合" : "# NEWEST TURN");

        var turn = new StringBuilder();
        // Entries keep journal order, and each is followed by a blank line. Player input gets a ">
        // " prefix and changes are wrapped in parentheses.
        foreach (var (_, entry) in fresh)
        {
            turn.AppendLine(entry.Kind switch
            {
                EntryKind.Player => "> " + entry.Text,
                EntryKind.Change => $"({entry.Text})",
                _ => entry.Text,
            }).AppendLine();
        }

        var turnText = turn.ToString();
        // For a 6500-character turn, the first 500 characters are dropped, so the kept text may
        // start partway through an entry.
        sb.AppendLine(turnText.Length > MaxTurnChars ? turnText[^MaxTurnChars..] : turnText);
        sb.AppendLine(c.Pack.Prompt("jobs/notes"));

        // The journal's LastSeq and the clock's minutes are captured here, when the prompt is
        // built, not when the reply arrives.
        return new JobPrompt(sb.ToString(), null, world.Journal.LastSeq, world.Clock.TotalMinutes);
    }

    public string Apply(JobContext c, JobPrompt prompt, string reply)
    {
        bool zh = Loc.IsChinese;
        ChangesReply parsed = ReplyParser.ParseNotes(reply);
        // With no changes, only the first parse problem is reported. Without problems, the reply
        // counts as having nothing to record.
        if (parsed.Changes.Count == 0)
            return parsed.Problems.Count > 0
                ? (zh ? "未记笔记（" + parsed.Problems[0] + "）"
                      : "No notes (" + parsed.Problems[0] + ")")
                : (zh ? "暂无值得记下的内容。" : "Nothing worth writing down.");

        var outcome = WorldChangeApplier.ApplyAll(c.World, parsed.Changes);
        // Only changes the applier marks Applied are counted, so rejected ones do not inflate the
        // total. English uses the singular for exactly one.
        int written = outcome.Count(a => a.Outcome.Applied);
        return zh ? $"记下 {written} 条笔记。"
                  : written == 1 ? "1 note written." : $"{written} notes written.";
    }

    // ── Prompt sections ─────────────────────────────────────────────────

    private static void AppendInventory(StringBuilder sb, Character player)
    {
        bool zh = Loc.IsChinese;
        sb.AppendLine(zh ? "# 我随身携带" : "# WHAT I CARRY");
        sb.AppendLine((zh ? "钱币：" : "Coins: ") + player.Inventory.Coins.ToString());
        if (player.Inventory.Items.Count == 0)
        {
            sb.AppendLine(zh ? "（空无一物）" : "(nothing)");
        }
        else
        {
            foreach (var item in player.Inventory.Items)
            {
                // The kind label always comes first. The equipped flag and condition follow only
                // when present.
                var bits = new List<string> { Loc.ItemKindLabel(item.Kind) };
                if (item.Equipped) bits.Add(zh ? "已装备" : "equipped");
                if (!string.IsNullOrWhiteSpace(item.Condition)) bits.Add(item.Condition);
                string bit = string.IsNullOrWhiteSpace(item.Description) ? "" : ": " + item.Description;
                // Renders as "- Rope x2 [tool, equipped]: coiled hemp", and the description part
                // is omitted when it is blank.
                sb.AppendLine($"- {item.Name} x{item.Count} [{string.Join(", ", bits)}]{bit}");
            }
        }
        sb.AppendLine();
    }

    private static void AppendPeople(StringBuilder sb, WorldState world)
    {
        bool zh = Loc.IsChinese;
        // Every id the player knows: those met in person, then those only heard of.
        var known = world.Known.People
            .Select(id => (Id: id, How: zh ? "相识" : "met"))
            .Concat(world.Known.RumoredPeople
                .Where(id => !world.Known.People.Contains(id))
                .Select(id => (Id: id, How: zh ? "耳闻" : "heard of")))
            .Select(x => (Person: world.Characters.GetValueOrDefault(x.Id), x.How))
            .Where(x => x.Person is not null && x.Person.Id != world.PlayerId)
            .ToList();

        if (known.Count == 0) return;
        sb.AppendLine(zh ? "# 我认识的人" : "# PEOPLE I KNOW");
        foreach (var (person, how) in known)
        {
            // The null-forgiving operator relies on the Where above, which removed entries with no
            // character.
            var c = person!;
            // Mood is always listed. Role, promises and facts appear only when non-empty.
            var bits = new List<string> { (zh ? "神色：" : "mood: ") + ViewBuilder.Mood(c.Disposition) };
            if (!string.IsNullOrWhiteSpace(c.Role)) bits.Add((zh ? "身份：" : "role: ") + c.Role);
            if (c.Promises.Count > 0) bits.Add((zh ? "约定：" : "promises: ") + string.Join("; ", c.Promises));
            if (c.KnownFacts.Count > 0) bits.Add((zh ? "已知：" : "known: ") + string.Join("; ", c.KnownFacts));
            sb.AppendLine($"- {c.Name} [{c.Id}] [{how}] — {string.Join(", ", bits)}");
        }
        sb.AppendLine();
    }

    private static void AppendPlaces(StringBuilder sb, WorldState world)
    {
        bool zh = Loc.IsChinese;
        // Same met-before-rumored ordering as people, with rumored ids skipped when already
        // visited. No player exclusion applies here.
        var known = world.Known.Places
            .Select(id => (Id: id, How: zh ? "去过" : "visited"))
            .Concat(world.Known.RumoredPlaces
                .Where(id => !world.Known.Places.Contains(id))
                .Select(id => (Id: id, How: zh ? "听闻" : "heard of")))
            .Select(x => (Place: world.Locations.GetValueOrDefault(x.Id), x.How))
            .Where(x => x.Place is not null)
            .ToList();

        if (known.Count == 0) return;
        sb.AppendLine(zh ? "# 我知道的地方" : "# PLACES I KNOW");
        foreach (var (place, how) in known)
        {
            var p = place!;
            sb.AppendLine($"- {p.Name} [{p.Id}] [{how}]");
        }
        sb.AppendLine();
    }

    private static void AppendNotes(StringBuilder sb, WorldState world)
    {
        bool zh = Loc.IsChinese;
        sb.AppendLine(zh ? "# 我的笔记" : "# MY NOTES");
        // The heading is written even with no notes, so the model always sees the section.
        if (world.Notes.Count == 0)
        {
            sb.AppendLine(zh ? "（尚无笔记）" : "(none yet)").AppendLine();
            return;
        }

        foreach (var note in world.Notes)
        {
            var marks = new StringBuilder();
            if (note.Source == NoteSource.Player) marks.Append(zh ? " [玩家手写]" : " [player-written]");
            if (note.Pinned) marks.Append(zh ? " [已置顶]" : " [pinned]");
            // Text is added only when ingredients exist. The Chinese form uses full-width
            // parentheses and its own separator.
            string recipe = note.Ingredients.Count > 0 ? zh ? "（材料：" + string.Join("、", note.Ingredients) + "）" : " (Ingredients: " + string.Join(", ", note.Ingredients) + ")" : "";
            // The category enum name is lowercased. A line reads like "- [id] (recipe) [pinned]
            // Title: text".
            sb.AppendLine($"- [{note.Id}] ({note.Category.ToString().ToLowerInvariant()}){marks} {note.Title}: {note.Text}{recipe}");
        }
        sb.AppendLine();
    }
}
