/*
 * Switches a game world's text between English and Simplified Chinese in two ways. ApplyPackSwap
 * makes an immediate pass with no model involved: it replaces fixed placeholder strings, known
 * warning lines, skill and condition names, and any field whose value still equals the starter
 * world's text in the source language. CollectItems finds every remaining field in the wrong
 * script and pairs it with a setter that writes into the live world or action list. BuildBatches
 * turns those items into translation prompts, and TranslateOffline covers a small set of stock
 * lines. ApplyTranslations collects the items again and writes each returned text back by key.
 */
using System.Text;
using System.Text.Json;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Persistence;
using Lorrotia.Core.Story;
using Lorrotia.Core.Views;
using Lorrotia.Core.World;
using Lorrotia.Brain.Packs;

namespace Lorrotia.Brain.Localization;

/// <summary>Instant starter-world swap + LLM translation of saved/AI content (names, journal, backdrop).</summary>
public static class WorldLocalizer
{
    /// <summary>
    /// Soft limit on the total Text length of the items in one batch; a single item longer than
    /// this still gets a batch of its own.
    /// </summary>
    public const int MaxBatchChars = 5_500;
    /// <summary>
    /// Hard limit on the number of items in one batch prompt.
    /// </summary>
    public const int MaxBatchItems = 35;

    /// <summary>Swap known starter-pack and placeholder text in the current world into <paramref name="target"/>.</summary>
    public static void ApplyPackSwap(WorldState world, WorldPack pack, GameLanguage target)
    {
        // The source language is always the other one of the two, so any target other than
        // SimplifiedChinese is treated as a swap from Chinese.
        var from = target == GameLanguage.SimplifiedChinese ? GameLanguage.English : GameLanguage.SimplifiedChinese;
        SwapCustomPlaceholders(world, target);
        SwapKnownSystemEntries(world, target);
        // The starter-world swap runs only when the pack has a Chinese world, whichever direction
        // the swap goes. The placeholder and warning swaps above run either way.
        if (pack.HasLocalizedWorld(GameLanguage.SimplifiedChinese))
        {
            var fromWorld = pack.LoadStartWorld(from);
            var toWorld = pack.LoadStartWorld(target);
            SwapFromStarterWorlds(world, fromWorld, toWorld);
        }

        // Runs after the starter swap, so skill and condition names that came from the target
        // starter world are checked again here.
        SwapProficienciesAndConditions(world, target);
        world.Language = Loc.Code(target);
    }

    /// <summary>
    /// Runs the full CollectItems scan, so it costs as much as building the item list.
    /// </summary>
    public static bool NeedsDeepTranslation(WorldState world, IReadOnlyList<ActionOption> actions, GameLanguage target)
        => CollectItems(world, actions, target).Count > 0;

    public static List<(string Prompt, List<(string Key, string Text)> Items)> BuildBatches(
        WorldState world,
        IReadOnlyList<ActionOption> actions,
        WorldPack pack,
        GameLanguage target)
    {
        // Nothing is sent when no field is in the wrong script, and the caller gets an empty list.
        var items = CollectItems(world, actions, target);
        if (items.Count == 0) return [];

        var glossary = BuildGlossary(world);
        var instruction = pack.Prompt("jobs/translate", target);
        var batches = new List<(string, List<(string, string)>)>();
        var current = new List<(string, string)>();
        var usedChars = 0;

        // Closes the current batch into one prompt with an optional glossary, then the input JSON,
        // then the translate instruction. It then resets the counters so the next batch starts
        // empty.
        void Flush()
        {
            if (current.Count == 0) return;
            // ToDictionary requires the keys inside one batch to be distinct.
            var inputObj = current.ToDictionary(x => x.Item1, x => x.Item2);
            var inputJson = JsonSerializer.Serialize(new { items = inputObj }, WorldJson.Options);
            var sb = new StringBuilder();
            if (glossary.Length > 0)
                sb.AppendLine("# GLOSSARY").AppendLine(glossary).AppendLine();
            sb.AppendLine("# INPUT JSON").AppendLine(inputJson).AppendLine();
            sb.AppendLine(instruction);
            // The item list is copied because `current` is cleared straight after and reused.
            batches.Add((sb.ToString(), [.. current]));
            current.Clear();
            usedChars = 0;
        }

        foreach (var item in items)
        {
            // A batch is closed before adding an item when it is full or the item would overflow
            // the char budget. With items of 3000, 2000 and 1000 chars, the total reaches 5000
            // after two, and 6000 would exceed 5500, so the third starts a new batch. The Count >
            // 0 check stops an oversized first item from producing an empty batch.
            if (current.Count > 0 && (current.Count >= MaxBatchItems || usedChars + item.Text.Length > MaxBatchChars))
                Flush();
            current.Add((item.Key, item.Text));
            usedChars += item.Text.Length;
        }

        Flush();
        return batches;
    }

    public static int ApplyTranslations(
        WorldState world,
        List<ActionOption> actions,
        GameLanguage target,
        IReadOnlyDictionary<string, string> translations)
    {
        if (translations.Count == 0) return 0;
        // Keys are resolved against a fresh scan, so they match only if journal, chapter, list and
        // action positions have not changed since BuildBatches. Fields already in the target
        // script are no longer collected and cannot be overwritten.
        var items = CollectItems(world, actions, target);
        var applied = 0;
        foreach (var item in items)
        {
            // Missing, blank and unchanged translations are skipped and not counted. Values that
            // are applied are trimmed first.
            if (!translations.TryGetValue(item.Key, out var translated) || string.IsNullOrWhiteSpace(translated))
                continue;
            if (translated == item.Text) continue;
            item.Apply(translated.Trim());
            applied++;
        }

        // The language is set even when nothing was applied. The empty-dictionary early return
        // above leaves it unchanged.
        world.Language = Loc.Code(target);
        return applied;
    }

    /// <summary>Built-in translations for common opening screens and actions when no API key is set.</summary>
    public static Dictionary<string, string> TranslateOffline(
        IReadOnlyList<(string Key, string Text)> items,
        GameLanguage target)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, text) in items)
        {
            var translated = TryTranslateKnownLine(key, text, target);
            if (translated is not null)
                result[key] = translated;
        }

        return result;
    }

    /// <summary>
    /// Lookup is by exact text only. The key is passed in but not consulted, and anything not in
    /// the table falls through to the prose rules.
    /// </summary>
    private static string? TryTranslateKnownLine(string key, string text, GameLanguage target)
    {
        if (target == GameLanguage.SimplifiedChinese)
        {
            return text switch
            {
                "Refuse the demand" => "按住兵刃拒绝交出",
                "I keep a hand near my weapon and refuse to hand anything over." => "我手按随身兵刃，拒绝把怀里的东西交出去。",
                "Ask their terms" => "试探对方条件",
                "I ask what it takes to settle this without trouble." => "我开口试探对方究竟开什么价码才肯罢休。",
                "Look around" => "环顾四周",
                "I look around carefully." => "我仔细环顾四周。",
                "Something I noticed" => "留意到的事",
                "The wind has turned. I should remember where I left the path. (Offline note.)"
                    => "风向变了。我得记牢自己是从哪条岔路走过来的。（离线笔记。）",
                "Forces in the dark gather around your path, waiting to see which way you turn."
                    => "暗处的势力正悄悄向你落脚之处合拢，观望你会往哪边踏出第一步。",
                "You stand at the edge of an opening crisis that demands an answer."
                    => "你就站在风波骤起的门槛上，局势迫使你不得不作出回应。",
                "tense, expectant dusk" => "暮色沉沉，人心紧绷",
                "rumors moving ahead of you" => "流言比行人走得更快",
                "The Gathering Shadow" => "暗流逼近",
                "Seize control before dawn" => "趁天明前抢占要道与实权",
                "The realm locks down under hostile rule." => "整片地界在敌意搜捕与封锁下彻底闭门。",
                "Whispered Betrayal" => "暗中生变",
                "Turn trusted hands against each other" => "挑拨原本互信的人手反目成仇",
                "No sanctuary remains safe from suspicion." => "猜忌蔓延，再无一处落脚地可称安稳。",
                "Someone near the gate accepted coin before dark." => "天黑前有人在门旁偷偷收过钱。",
                "You survived the opening shock." => "你安然熬过了最初那场变故。",
                "Those who expected your silence now scramble to adjust." => "原本料定你会闭嘴或失手的人不得不临时变阵。",
                "A patrol or scout arrives carrying orders meant for someone else."
                    => "一支巡逻人马或信使不久后将带着发给别人的密令赶来。",
                _ => TryTranslateOfflineProse(text, target),
            };
        }

        // The reverse table covers only the action and journal lines, not the spine and backdrop
        // lines of the forward table.
        return text switch
        {
            "按住兵刃拒绝交出" => "Refuse the demand",
            "我手按随身兵刃，拒绝把怀里的东西交出去。" => "I keep a hand near my weapon and refuse to hand anything over.",
            "试探对方条件" => "Ask their terms",
            "我开口试探对方究竟开什么价码才肯罢休。" => "I ask what it takes to settle this without trouble.",
            "环顾四周" => "Look around",
            "我仔细环顾四周。" => "I look around carefully.",
            "留意到的事" => "Something I noticed",
            "风向变了。我得记牢自己是从哪条岔路走过来的。（离线笔记。）"
                => "The wind has turned. I should remember where I left the path. (Offline note.)",
            _ => TryTranslateOfflineProse(text, target),
        };
    }

    /// <summary>
    /// Returns null when no rule applies, which leaves the text out of the offline result.
    /// </summary>
    private static string? TryTranslateOfflineProse(string text, GameLanguage target)
    {
        if (target == GameLanguage.SimplifiedChinese)
        {
            // Any text that contains the offline-storyteller marker is replaced as a whole with a
            // fixed passage, not translated piece by piece.
            if (text.Contains("(Offline storyteller:", StringComparison.Ordinal))
                return """
                    风依旧稳定而阴冷地从水面上吹过来，裹着焦油与湿绳的气味。在你身后某处，一只海鸥无端聒噪了一声。

                    脚下地面湿软松动。你的靴底踩出印子，很快渗满积水。（离线叙事模式：切换至真实 AI 即可获得完整动态剧情。）
                    """;

            // The check is case-insensitive, and the slice drops the two chars of "I " before
            // prefixing the Chinese pronoun. So "I 拔剑" becomes the pronoun followed by "拔剑",
            // provided the remainder has no Latin words.
            if (text.StartsWith("I ", StringComparison.OrdinalIgnoreCase) && !Loc.HasLatinWords(text[2..]))
                return "我" + text[2..];

            // Same rule for "You ", slicing off four chars.
            if (text.StartsWith("You ", StringComparison.OrdinalIgnoreCase) && !Loc.HasLatinWords(text[4..]))
                return "你" + text[4..];
        }
        else
        {
            if (text.Contains("（离线叙事模式", StringComparison.Ordinal))
                return """
                    The wind keeps coming off the water, cold and steady, and carries the smell of tar and wet rope. Somewhere behind you a gull complains about nothing.

                    The ground is soft underfoot. Your boots leave prints that fill slowly with water. (Offline storyteller: set a real storyteller for full stories.)
                    """;
        }

        return null;
    }

    /// <summary>
    /// Each item carries a key that names its field, the current text, and a closure that writes a
    /// new value back into the same slot. The keys are the contract with BuildBatches and
    /// ApplyTranslations, so changing a key format breaks matching of replies to fields.
    /// </summary>
    public static List<TranslationItem> CollectItems(WorldState world, IReadOnlyList<ActionOption> actions, GameLanguage target)
    {
        var items = new List<TranslationItem>();

        // Adds the field only when NeedsTranslation says its script differs from the target. The
        // null-forgiving value is safe to use there because blank values are rejected first.
        void AddStr(string key, string? value, Action<string> apply)
        {
            if (NeedsTranslation(value, target))
                items.Add(new TranslationItem(key, value!, apply));
        }

        AddStr("world:name", world.Name, s => world.Name = s);
        AddStr("world:premise", world.Premise, s => world.Premise = s);
        AddStr("world:backdrop", world.Backdrop, s => world.Backdrop = s);

        for (var i = 0; i < world.Journal.Entries.Count; i++)
        {
            // The for variable is shared by every iteration, so each closure copies it into `idx`
            // to write its own slot and not the last one.
            var idx = i;
            var entry = world.Journal.Entries[idx];
            // Journal entries are replaced as whole records via `with`, not mutated in place.
            AddStr($"j:{idx}", entry.Text, s => world.Journal.Entries[idx] = world.Journal.Entries[idx] with { Text = s });
        }

        for (var i = 0; i < world.Chronicle.Chapters.Count; i++)
        {
            var idx = i;
            var ch = world.Chronicle.Chapters[idx];
            AddStr($"ch:{idx}:title", ch.Title, s => world.Chronicle.Chapters[idx] = world.Chronicle.Chapters[idx] with { Title = s });
            AddStr($"ch:{idx}:desc", ch.Description, s => world.Chronicle.Chapters[idx] = world.Chronicle.Chapters[idx] with { Description = s });
            AddStr($"ch:{idx}:syn", ch.Synopsis, s => world.Chronicle.Chapters[idx] = world.Chronicle.Chapters[idx] with { Synopsis = s });
        }

        foreach (var n in world.Notes)
        {
            AddStr($"n:{n.Id}:title", n.Title, s => n.Title = s);
            AddStr($"n:{n.Id}:text", n.Text, s => n.Text = s);
            for (var i = 0; i < n.Ingredients.Count; i++)
            {
                var idx = i;
                AddStr($"n:{n.Id}:ing:{idx}", n.Ingredients[idx], s => n.Ingredients[idx] = s);
            }

            for (var i = 0; i < n.Tags.Count; i++)
            {
                var idx = i;
                AddStr($"n:{n.Id}:tag:{idx}", n.Tags[idx], s => n.Tags[idx] = s);
            }
        }

        foreach (var c in world.Characters.Values)
        {
            AddStr($"c:{c.Id}:name", c.Name, s => c.Name = s);
            AddStr($"c:{c.Id}:anc", c.Ancestry, s => c.Ancestry = s);
            AddStr($"c:{c.Id}:bg", c.Background, s => c.Background = s);
            AddStr($"c:{c.Id}:cls", c.Class, s => c.Class = s);
            AddStr($"c:{c.Id}:title", c.Title, s => c.Title = s);
            AddStr($"c:{c.Id}:desc", c.Description, s => c.Description = s);
            AddStr($"c:{c.Id}:goal", c.Goal, s => c.Goal = s);
            AddStr($"c:{c.Id}:role", c.Role, s => c.Role = s);
            // Every string list shares one rule, and its items are keyed by prefix and position.
            CollectList(items, c.Proficiencies, $"c:{c.Id}:prof", needs: v => NeedsTranslation(v, target));
            CollectList(items, c.Conditions, $"c:{c.Id}:cond", needs: v => NeedsTranslation(v, target));
            CollectList(items, c.Traits, $"c:{c.Id}:trait", needs: v => NeedsTranslation(v, target));
            CollectList(items, c.Secrets, $"c:{c.Id}:sec", needs: v => NeedsTranslation(v, target));
            CollectList(items, c.Memories, $"c:{c.Id}:mem", needs: v => NeedsTranslation(v, target));
            CollectList(items, c.Promises, $"c:{c.Id}:prom", needs: v => NeedsTranslation(v, target));
            CollectList(items, c.KnownFacts, $"c:{c.Id}:fact", needs: v => NeedsTranslation(v, target));

            // `i` only appears in the key string, which is built at once. The closures capture
            // `item`, so no index copy is needed here.
            for (var i = 0; i < c.Inventory.Items.Count; i++)
            {
                var item = c.Inventory.Items[i];
                AddStr($"c:{c.Id}:item:{i}:name", item.Name, s => item.Name = s);
                AddStr($"c:{c.Id}:item:{i}:desc", item.Description, s => item.Description = s);
                AddStr($"c:{c.Id}:item:{i}:cond", item.Condition, s => item.Condition = s);
                AddStr($"c:{c.Id}:item:{i}:notes", item.Notes, s => item.Notes = s);
            }
        }

        foreach (var l in world.Locations.Values)
        {
            AddStr($"l:{l.Id}:name", l.Name, s => l.Name = s);
            AddStr($"l:{l.Id}:desc", l.Description, s => l.Description = s);
            CollectList(items, l.Features, $"l:{l.Id}:feat", needs: v => NeedsTranslation(v, target));
            CollectList(items, l.StateNotes, $"l:{l.Id}:state", needs: v => NeedsTranslation(v, target));
            // Keys are copied to a list first; each closure later writes that key's value back
            // into the dictionary.
            foreach (var exitKey in l.ExitNotes.Keys.ToList())
            {
                if (NeedsTranslation(l.ExitNotes[exitKey], target))
                    items.Add(new TranslationItem($"l:{l.Id}:exit:{exitKey}", l.ExitNotes[exitKey], s => l.ExitNotes[exitKey] = s));
            }
        }

        foreach (var k in world.Facts.Keys.ToList())
        {
            if (NeedsTranslation(world.Facts[k], target))
                items.Add(new TranslationItem($"f:{k}", world.Facts[k], s => world.Facts[k] = s));
        }

        foreach (var t in world.Threads)
        {
            AddStr($"t:{t.Id}:title", t.Title, s => t.Title = s);
            CollectList(items, t.Notes, $"t:{t.Id}:note", needs: v => NeedsTranslation(v, target));
        }

        var spine = world.Spine;
        AddStr("sp:crisis", spine.CentralCrisis, s => spine.CentralCrisis = s);
        AddStr("sp:anchor", spine.PlayerAnchor, s => spine.PlayerAnchor = s);
        foreach (var k in spine.Environment.Keys.ToList())
        {
            if (NeedsTranslation(spine.Environment[k], target))
                items.Add(new TranslationItem($"sp:env:{k}", spine.Environment[k], s => spine.Environment[k] = s));
        }

        foreach (var f in spine.Fronts)
        {
            AddStr($"sp:fr:{f.Id}:title", f.Title, s => f.Title = s);
            AddStr($"sp:fr:{f.Id}:imp", f.Impulse, s => f.Impulse = s);
            CollectList(items, f.Portents, $"sp:fr:{f.Id}:port", needs: v => NeedsTranslation(v, target));
            AddStr($"sp:fr:{f.Id}:doom", f.ImpendingDoom, s => f.ImpendingDoom = s);
            AddStr($"sp:fr:{f.Id}:piv", f.PivotRule, s => f.PivotRule = s);
        }

        foreach (var cl in spine.Clues)
        {
            AddStr($"sp:cl:{cl.Id}:truth", cl.Truth, s => cl.Truth = s);
            CollectList(items, cl.SurfaceHints, $"sp:cl:{cl.Id}:hint", needs: v => NeedsTranslation(v, target));
            AddStr($"sp:cl:{cl.Id}:how", cl.RevealedHow, s => cl.RevealedHow = s);
        }

        foreach (var lk in spine.CausalLedger)
        {
            AddStr($"sp:cau:{lk.Id}:cause", lk.Cause, s => lk.Cause = s);
            AddStr($"sp:cau:{lk.Id}:eff", lk.Effect, s => lk.Effect = s);
            AddStr($"sp:cau:{lk.Id}:pay", lk.PendingPayoff, s => lk.PendingPayoff = s);
        }

        // Actions are collected only when the runtime list is a List<ActionOption>; any other
        // read-only list is skipped.
        var mutableActions = actions as List<ActionOption>;
        if (mutableActions is not null)
        {
            for (var i = 0; i < mutableActions.Count; i++)
            {
                var idx = i;
                var a = mutableActions[idx];
                // ActionOption is replaced as a record, so writes go through the list index
                // captured in `idx`.
                AddStr($"act:{idx}:label", a.Label, s => mutableActions[idx] = mutableActions[idx] with { Label = s });
                AddStr($"act:{idx}:cmd", a.Command, s => mutableActions[idx] = mutableActions[idx] with { Command = s });
            }
        }

        return items;
    }

    /// <summary>
    /// Keys take the form prefix:index, for example "c:player:trait:2", and each setter writes back
    /// into the same list slot.
    /// </summary>
    private static void CollectList(
        List<TranslationItem> items,
        List<string> target,
        string prefix,
        Func<string, bool> needs)
    {
        for (var i = 0; i < target.Count; i++)
        {
            var idx = i;
            if (needs(target[idx]))
                items.Add(new TranslationItem($"{prefix}:{idx}", target[idx], v => target[idx] = v));
        }
    }

    /// <summary>
    /// Blank text never needs translation. A Chinese target needs Latin words and no CJK at all, so
    /// mixed text such as a Chinese line with an English name is left alone. Any other target needs
    /// only some CJK.
    /// </summary>
    private static bool NeedsTranslation(string? text, GameLanguage target)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        return target switch
        {
            GameLanguage.SimplifiedChinese => Loc.HasLatinWords(text) && !Loc.HasCjk(text),
            _ => Loc.HasCjk(text),
        };
    }

    /// <summary>
    /// Writes one "- id: name" line for each character and then each location. TrimEnd drops the
    /// trailing newline, and an empty world yields "", which leaves the glossary section out of the
    /// prompt.
    /// </summary>
    private static string BuildGlossary(WorldState world)
    {
        var sb = new StringBuilder();
        foreach (var ch in world.Characters.Values)
            sb.AppendLine($"- {ch.Id}: {ch.Name}");
        foreach (var loc in world.Locations.Values)
            sb.AppendLine($"- {loc.Id}: {loc.Name}");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Only fields whose current value still equals the source starter text, compared trimmed and
    /// case-insensitively, are replaced. Edited or generated values survive. Entities are paired by
    /// id and must exist in all three worlds.
    /// </summary>
    private static void SwapFromStarterWorlds(WorldState world, WorldState from, WorldState to)
    {
        world.Name = SwapExact(world.Name, from.Name, to.Name);
        world.Premise = SwapExact(world.Premise, from.Premise, to.Premise);
        world.Backdrop = SwapExact(world.Backdrop, from.Backdrop, to.Backdrop);

        for (var i = 0; i < world.Journal.Entries.Count; i++)
        {
            var entry = world.Journal.Entries[i];
            // The prologue entry is recognised by its text still matching the source backdrop, and
            // it takes the target backdrop trimmed.
            if (entry.Kind == EntryKind.Prologue && Matches(entry.Text, from.Backdrop))
                world.Journal.Entries[i] = entry with { Text = to.Backdrop.Trim() };
        }

        foreach (var (id, targetChar) in to.Characters)
        {
            if (!from.Characters.TryGetValue(id, out var sourceChar) || !world.Characters.TryGetValue(id, out var current))
                continue;
            current.Name = SwapExact(current.Name, sourceChar.Name, targetChar.Name);
            current.Ancestry = SwapExact(current.Ancestry, sourceChar.Ancestry, targetChar.Ancestry);
            current.Background = SwapExact(current.Background, sourceChar.Background, targetChar.Background);
            current.Class = SwapExact(current.Class, sourceChar.Class, targetChar.Class);
            current.Title = SwapExact(current.Title, sourceChar.Title, targetChar.Title);
            current.Description = SwapExact(current.Description, sourceChar.Description, targetChar.Description);
            current.Goal = SwapExact(current.Goal, sourceChar.Goal, targetChar.Goal);
            current.Role = SwapExact(current.Role, sourceChar.Role, targetChar.Role);
            SwapList(current.Conditions, sourceChar.Conditions, targetChar.Conditions);
            SwapList(current.Traits, sourceChar.Traits, targetChar.Traits);
            SwapList(current.Secrets, sourceChar.Secrets, targetChar.Secrets);
            SwapList(current.KnownFacts, sourceChar.KnownFacts, targetChar.KnownFacts);
            for (var i = 0; i < current.Inventory.Items.Count; i++)
            {
                var item = current.Inventory.Items[i];
                // An item is matched by name in the source inventory, and that same position is
                // then used in the target inventory, so the two starter inventories must list
                // items in the same order. The bounds check skips items the target list is too
                // short for.
                var sourceIdx = sourceChar.Inventory.Items.FindIndex(s => Matches(item.Name, s.Name));
                if (sourceIdx < 0 || sourceIdx >= targetChar.Inventory.Items.Count) continue;
                var sourceItem = sourceChar.Inventory.Items[sourceIdx];
                var targetItem = targetChar.Inventory.Items[sourceIdx];
                // The name was just matched, so it is assigned directly and not through SwapExact.
                item.Name = targetItem.Name;
                item.Description = SwapExact(item.Description, sourceItem.Description, targetItem.Description);
                item.Condition = SwapExact(item.Condition, sourceItem.Condition, targetItem.Condition);
                item.Notes = SwapExact(item.Notes, sourceItem.Notes, targetItem.Notes);
            }
        }

        foreach (var (id, targetLoc) in to.Locations)
        {
            if (!from.Locations.TryGetValue(id, out var sourceLoc) || !world.Locations.TryGetValue(id, out var current))
                continue;
            current.Name = SwapExact(current.Name, sourceLoc.Name, targetLoc.Name);
            current.Description = SwapExact(current.Description, sourceLoc.Description, targetLoc.Description);
            SwapList(current.Features, sourceLoc.Features, targetLoc.Features);
            foreach (var (exitKey, exitText) in targetLoc.ExitNotes)
            {
                if (sourceLoc.ExitNotes.TryGetValue(exitKey, out var sourceExit) &&
                    current.ExitNotes.TryGetValue(exitKey, out var curExit))
                    current.ExitNotes[exitKey] = SwapExact(curExit, sourceExit, exitText);
            }
        }

        foreach (var (key, value) in to.Facts)
        {
            if (from.Facts.TryGetValue(key, out var sourceFact) && world.Facts.TryGetValue(key, out var curFact))
                world.Facts[key] = SwapExact(curFact, sourceFact, value);
        }

        foreach (var tgtThread in to.Threads)
        {
            var srcThread = from.Threads.FirstOrDefault(t => t.Id == tgtThread.Id);
            var curThread = world.Threads.FirstOrDefault(t => t.Id == tgtThread.Id);
            if (srcThread is not null && curThread is not null)
                curThread.Title = SwapExact(curThread.Title, srcThread.Title, tgtThread.Title);
        }

        foreach (var tgtNote in to.Notes)
        {
            var srcNote = from.Notes.FirstOrDefault(n => n.Id == tgtNote.Id);
            var curNote = world.Notes.FirstOrDefault(n => n.Id == tgtNote.Id);
            if (srcNote is null || curNote is null) continue;
            curNote.Title = SwapExact(curNote.Title, srcNote.Title, tgtNote.Title);
            curNote.Text = SwapExact(curNote.Text, srcNote.Text, tgtNote.Text);
            SwapList(curNote.Tags, srcNote.Tags, tgtNote.Tags);
            SwapList(curNote.Ingredients, srcNote.Ingredients, tgtNote.Ingredients);
        }

        var spineSource = from.Spine;
        var spineTarget = to.Spine;
        var spineCur = world.Spine;
        spineCur.CentralCrisis = SwapExact(spineCur.CentralCrisis, spineSource.CentralCrisis, spineTarget.CentralCrisis);
        spineCur.PlayerAnchor = SwapExact(spineCur.PlayerAnchor, spineSource.PlayerAnchor, spineTarget.PlayerAnchor);
        foreach (var (key, tgt) in spineTarget.Environment)
        {
            if (spineSource.Environment.TryGetValue(key, out var src) && spineCur.Environment.TryGetValue(key, out var cur))
                spineCur.Environment[key] = SwapExact(cur, src, tgt);
        }

        foreach (var tgtFront in spineTarget.Fronts)
        {
            var srcFront = spineSource.FindFront(tgtFront.Id);
            var curFront = spineCur.FindFront(tgtFront.Id);
            if (srcFront is null || curFront is null) continue;
            curFront.Title = SwapExact(curFront.Title, srcFront.Title, tgtFront.Title);
            curFront.Impulse = SwapExact(curFront.Impulse, srcFront.Impulse, tgtFront.Impulse);
            curFront.ImpendingDoom = SwapExact(curFront.ImpendingDoom, srcFront.ImpendingDoom, tgtFront.ImpendingDoom);
            curFront.PivotRule = SwapExact(curFront.PivotRule, srcFront.PivotRule, tgtFront.PivotRule);
            SwapList(curFront.Portents, srcFront.Portents, tgtFront.Portents);
        }

        foreach (var tgtClue in spineTarget.Clues)
        {
            var srcClue = spineSource.FindClue(tgtClue.Id);
            var curClue = spineCur.FindClue(tgtClue.Id);
            if (srcClue is null || curClue is null) continue;
            curClue.Truth = SwapExact(curClue.Truth, srcClue.Truth, tgtClue.Truth);
            SwapList(curClue.SurfaceHints, srcClue.SurfaceHints, tgtClue.SurfaceHints);
        }
    }

    /// <summary>
    /// Handles the fixed texts of a custom opening, using the ids "opening_scene" and "player".
    /// Each field flips only while it still holds one of the paired strings.
    /// </summary>
    private static void SwapCustomPlaceholders(WorldState world, GameLanguage target)
    {
        var toZh = target == GameLanguage.SimplifiedChinese;
        world.Name = SwapPair(world.Name, "Uncharted Realm", "未知之境", toZh);
        if (world.Locations.TryGetValue("opening_scene", out var loc))
        {
            loc.Name = SwapPair(loc.Name, "Where It Begins", "故事伊始之地", toZh);
            loc.Description = SwapPair(loc.Description,
                "The threshold of your story as events break around you.",
                "你故事的起点，四周的风波正悄然酝酿。", toZh);
        }

        if (world.Characters.TryGetValue("player", out var pc))
        {
            pc.Name = SwapPair(pc.Name, "Wanderer", "旅人", toZh);
            pc.Ancestry = SwapPair(pc.Ancestry, "Adventurer", "冒险者", toZh);
            pc.Background = SwapPair(pc.Background, "Custom", "自定义", toZh);
            pc.Class = SwapPair(pc.Class, "Traveler", "行者", toZh);
            pc.Description = SwapPair(pc.Description, "Shaped by the opening scene.", "由开篇之境塑成的行者。", toZh);
            pc.Title = SwapPair(pc.Title, "Unbound", "无拘者", toZh);
        }
    }

    /// <summary>
    /// Only Warning entries are checked, and an entry record is replaced only when its text
    /// actually changed.
    /// </summary>
    private static void SwapKnownSystemEntries(WorldState world, GameLanguage target)
    {
        var toZh = target == GameLanguage.SimplifiedChinese;
        for (var i = 0; i < world.Journal.Entries.Count; i++)
        {
            var entry = world.Journal.Entries[i];
            if (entry.Kind != EntryKind.Warning) continue;
            var swapped = SwapPair(entry.Text, "The storyteller lost the thread. Try that again.", "叙事者一时断了思绪，请再试一次。", toZh);
            if (swapped != entry.Text)
                world.Journal.Entries[i] = entry with { Text = swapped };
        }
    }

    private static void SwapProficienciesAndConditions(WorldState world, GameLanguage target)
    {
        var toZh = target == GameLanguage.SimplifiedChinese;
        foreach (var character in world.Characters.Values)
        {
            for (var i = 0; i < character.Proficiencies.Count; i++)
            {
                var raw = character.Proficiencies[i];
                if (toZh)
                {
                    // For Chinese, a skill is replaced only when Loc.SkillNameZh returns a name.
                    // The reverse direction relies on Loc.TryResolveChineseSkill succeeding, and
                    // unresolved skills stay as they are.
                    if (Loc.SkillNameZh(raw) is { } zh)
                        character.Proficiencies[i] = zh;
                }
                else if (Loc.TryResolveChineseSkill(raw, out var en))
                    character.Proficiencies[i] = en;
            }

            for (var i = 0; i < character.Conditions.Count; i++)
            {
                // Each condition is tried against every pair. Matching is on the whole trimmed
                // string, so "Soaked " flips but "soaked to the bone" does not.
                foreach (var (en, zh) in CommonConditions)
                    character.Conditions[i] = SwapPair(character.Conditions[i], en, zh, toZh);
            }
        }
    }

    /// <summary>
    /// Ten fixed English and Chinese condition pairs, used in both directions.
    /// </summary>
    private static readonly (string En, string Zh)[] CommonConditions =
    [
        ("soaked", "湿透"), ("chilled", "受寒"), ("exhausted", "力竭"), ("wounded", "受伤"),
        ("poisoned", "中毒"), ("frightened", "惊恐"), ("hidden", "隐蔽"), ("bleeding", "流血"),
        ("starving", "饥饿"), ("parched", "干渴"),
    ];

    /// <summary>
    /// If either side is empty nothing changes, so an empty starter field can never match an empty
    /// current value and overwrite it with the other language's text.
    /// </summary>
    private static string SwapExact(string current, string source, string target)
    {
        if (source.Length <= 0 || target.Length <= 0) return current;
        return Matches(current, source) ? target : current;
    }

    private static string SwapPair(string current, string en, string zh, bool toZh)
        => toZh ? SwapExact(current, en, zh) : SwapExact(current, zh, en);

    /// <summary>
    /// Each current entry takes the target entry at the position of its first match in the source.
    /// Limiting j to the shorter list keeps target[j] in range. Duplicate current entries are each
    /// swapped, and entries with no match stay as they are.
    /// </summary>
    private static void SwapList(List<string> current, List<string> source, List<string> target)
    {
        var min = Math.Min(source.Count, target.Count);
        for (var i = 0; i < current.Count; i++)
        {
            for (var j = 0; j < min; j++)
            {
                if (!Matches(current[i], source[j])) continue;
                current[i] = target[j];
                break;
            }
        }
    }

    /// <summary>
    /// Leading and trailing whitespace and letter case are ignored. " Look Around" matches "look
    /// around".
    /// </summary>
    private static bool Matches(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Key names the field, Text is its value at collection time, and Apply writes a replacement
    /// into the world or action list it came from.
    /// </summary>
    public sealed record TranslationItem(string Key, string Text, Action<string> Apply);
}
