/*
 * Loads a chapter manifest from toc.json, keeps its chapters under a case-insensitive id lookup,
 * and turns them into prompt text. Load builds the instance once, or returns Empty when the toc is
 * missing, unparseable or has no chapters; nothing changes after construction. Each turn
 * FormatIndexForPrompt lists every chapter, and SelectChapters merges the model's requested ids
 * with situation triggers up to a cap. FormatChaptersForPrompt then reads those ids' files through
 * ReadChapter and joins them under a character budget.
 */
using System.Text;
using Lorrotia.Core.Persistence;
using Lorrotia.Core.Characters;
using Lorrotia.Core.Rules;
using Lorrotia.Core.World;

namespace Lorrotia.Brain.Prompts;

/// <summary>
/// The DM reference compendium: topical chapters abridged from the master guide and the SRD 5.2 rules
/// material, listed in <c>toc.json</c>. Selected chapters are injected into the DM context so the model
/// can apply the guide's principles and SRD rules mechanics during the story.
/// </summary>
public sealed class ReferenceCompendium
{
    /// <summary>An empty compendium (used when the toc can't be loaded).</summary>
    public static readonly ReferenceCompendium Empty = new("", "", "", "", "", []);

    /// <summary>
    /// Keyed by chapter Id ignoring case. Two manifest entries whose ids differ only in case make
    /// ToDictionary throw here, and Load does not catch that exception.
    /// </summary>
    private readonly Dictionary<string, ReferenceChapter> _byId;

    public string ReferenceDir { get; }
    public string PdfPath { get; }
    public string PageIndexPath { get; }
    public string IndexMarkdownPath { get; }
    public string AttributionPath { get; }
    public IReadOnlyList<ReferenceChapter> Chapters { get; }
    public bool HasContent => Chapters.Count > 0;

    private ReferenceCompendium(string referenceDir, string pdfPath, string pageIndexPath, string indexMarkdownPath, string attributionPath, IReadOnlyList<ReferenceChapter> chapters)
    {
        ReferenceDir = referenceDir;
        PdfPath = pdfPath;
        PageIndexPath = pageIndexPath;
        IndexMarkdownPath = indexMarkdownPath;
        AttributionPath = attributionPath;
        Chapters = chapters;
        // Find and the duplicate checks in SelectChapters depend on this lookup.
        _byId = chapters.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Loads the compendium from the toc.json in the reference directory.</summary>
    public static ReferenceCompendium Load(string referenceDir)
    {
        var tocPath = Path.Combine(referenceDir, "toc.json");
        // A missing toc is not an error: the caller simply gets a compendium with no content.
        if (!File.Exists(tocPath))
            return Empty;
        try
        {
            var manifest = System.Text.Json.JsonSerializer.Deserialize<TocManifest>(File.ReadAllText(tocPath), WorldJson.Options);
            // Deserialize returns null for a literal JSON null. TocManifest's defaults turn an
            // absent chapters array into an empty list, so both cases land here.
            if (manifest is null || manifest.Chapters.Count == 0)
                return Empty;
            // Only the directory is made absolute, so ReadChapter's prefix check compares two full
            // paths. The other manifest paths are kept exactly as written and only displayed.
            return new ReferenceCompendium(Path.GetFullPath(referenceDir), manifest.PdfPath, manifest.PageIndexPath, manifest.IndexMarkdownPath, manifest.AttributionPath, manifest.Chapters);
        }
        catch (System.Text.Json.JsonException)
        {
            return Empty;
        }
    }

    /// <summary>
    /// Blank or null ids give null; other ids are trimmed, so " Combat " and "combat" find the same
    /// chapter.
    /// </summary>
    public ReferenceChapter? Find(string? id)
        => string.IsNullOrWhiteSpace(id) ? null : _byId.GetValueOrDefault(id.Trim());

    /// <summary>Reads one chapter's abridged text (path taken from the manifest, guarded against escape).</summary>
    public string ReadChapter(string id)
    {
        var chapter = Find(id);
        // An empty ReferenceDir belongs only to Empty, which also has no chapters.
        if (chapter is null || ReferenceDir.Length == 0)
            return "";
        var path = Path.GetFullPath(Path.Combine(ReferenceDir, chapter.File));
        // A File entry such as "../x.md" resolves outside the reference directory, fails this
        // ordinal prefix test and yields "", like a missing file.
        if (!path.StartsWith(ReferenceDir, StringComparison.Ordinal) || !File.Exists(path))
            return "";
        return File.ReadAllText(path).Trim();
    }

    /// <summary>
    /// The small id+index block shown to the DM every turn so it can pick 0–2 chapters via the
    /// <c>refs</c> response field. Points at the source PDF, its page map and the master index.
    /// </summary>
    public string FormatIndexForPrompt()
    {
        if (!HasContent)
            return "";
        // The language flag only switches the heading and instruction lines; chapter entries print
        // as stored.
        var zh = Core.Localization.Loc.IsChinese;
        var sb = new StringBuilder();
        sb.AppendLine(zh ? "# 地下城主指南与 SRD 5.2 索引" : "# DM COMPENDIUM — MASTER GUIDE & SRD 5.2 PAGE INDEX");
        // The source line is printed only when the manifest named a PDF.
        if (PdfPath.Length > 0)
            sb.AppendLine($"Source PDF: {PdfPath} (section/page map: {PageIndexPath}) · Master Index: {IndexMarkdownPath}");
        sb.AppendLine(zh
            ? "若本回合需要规则、探索险境或社交指引，可在 \"refs\" 中挑选 0 到 2 个章节 id："
            : "Pick 0 to 2 chapter ids in \"refs\" if this turn benefits from rules, lore guidance, hazards, or social tools:");
        // Each entry becomes e.g. "- id: Title [pages] — when", with SrdPages and When taken from
        // the manifest.
        foreach (var c in Chapters)
            sb.AppendLine($"- {c.Id}: {c.Title} [{c.SrdPages}] — {c.When}");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Code safety net: deterministically pick up to <paramref name="maxChapters"/> chapters from the
    /// current situation (model-requested first, then keyword triggers), so the key techniques and SRD
    /// rules always reach the DM even when the model forgets to set <c>refs</c>.
    /// </summary>
    public IReadOnlyList<string> SelectChapters(
        WorldState world, bool isOpening, string actionText, IReadOnlyList<string> requestedRefs,
        IReadOnlyList<CheckRequest> checks, IReadOnlyList<CheckResult> rolls, int maxChapters = 2)
    {
        if (!HasContent || maxChapters <= 0)
            return [];

        // Insertion order is priority order. Requested refs are added first, then triggers in the
        // order tested below.
        var picked = new List<string>();
        void Add(string id)
        {
            // Once the cap is reached every later Add is ignored. With maxChapters 2 and two valid
            // requested ids, no trigger contributes.
            if (picked.Count >= maxChapters)
                return;
            var c = Find(id);
            // Unknown ids are dropped. The chapter's own Id casing is stored, so "COMBAT" and
            // "combat" count once.
            if (c is not null && !picked.Contains(c.Id, StringComparer.OrdinalIgnoreCase))
                picked.Add(c.Id);
        }

        // 1) The model's own ask.
        foreach (var id in requestedRefs)
            Add(id);

        // 2) Deterministic triggers.
        if (isOpening)
        {
            Add("strong-starts-hooks");
            Add("spiral-lore-clues");
        }
        // A single failed roll this turn is enough.
        if (rolls.Any(r => !r.Success))
            Add("gm-moves-pacing");

        // Skill names are matched exactly after trimming and lowercasing, so "Animal Handling"
        // matches "animal handling" but "handling" alone does not.
        var skills = checks.Select(c => c.Skill.Trim().ToLowerInvariant()).ToHashSet();
        // Action words are plain substring matches, so "ask" also fires inside "mask" or "task".
        var a = actionText.ToLowerInvariant();

        if (HasAny(skills, "persuasion", "deception", "intimidation", "insight", "performance", "animal handling", "游说", "欺瞒", "威吓", "洞悉", "表演", "驯兽")
            || ContainsAny(a, "ask", "talk", "speak", "tell", "lie", "bluff", "persuade", "bribe", "threaten", "bargain", "negotiate", "question", "greet",
                "问", "谈", "说", "打听", "谎", "欺", "哄", "劝", "贿赂", "威胁", "讨价", "交涉", "打招呼"))
            Add("social-npcs-leverage");
        if (HasAny(skills, "stealth", "sleight of hand", "investigation", "隐匿", "巧手", "调查")
            || ContainsAny(a, "search", "inspect", "examine", "sneak", "hide", "lock", "trap", "cave", "ruin", "vault", "crypt", "chest", "secret",
                "搜", "查", "翻", "打量", "潜行", "躲", "藏", "锁", "撬", "机关", "陷阱", "洞", "遗迹", "秘库", "墓", "箱", "密"))
            Add("dungeons-traps-ruins");
        // Health at or below 40% of its maximum counts as a combat cue even with no combat words.
        if (HasAny(skills, "athletics", "acrobatics", "medicine", "运动", "体操", "医药") || LowVital(world.Player, VitalKind.Health, 0.4f)
            || ContainsAny(a, "attack", "fight", "strike", "blade", "sword", "knife", "dodge", "flee", "heal", "rest", "sleep",
                "攻", "打", "砍", "刺", "劈", "刀", "剑", "枪", "闪", "逃", "治", "包扎", "疗", "歇", "睡"))
            Add("combat-conditions-stakes");
        // Food or water at or below 30% triggers the travel and hazard chapter.
        if (HasAny(skills, "survival", "nature", "perception", "求生", "自然", "察觉") || LowVital(world.Player, VitalKind.Food, 0.3f)
            || LowVital(world.Player, VitalKind.Water, 0.3f)
            || ContainsAny(a, "travel", "walk", "road", "forest", "swim", "climb", "storm", "weather", "camp", "sail", "forage", "drink", "eat",
                "走", "赶路", "前往", "森林", "游水", "爬", "攀", "暴风", "扎营", "航", "觅食", "喝", "饮", "吃"))
            Add("exploration-travel-hazards");
        if (HasAny(skills, "arcana", "religion", "history", "奥秘", "宗教", "历史")
            || ContainsAny(a, "magic", "spell", "ritual", "shrine", "temple", "pray", "omen", "ward", "rune", "relic", "scroll", "potion", "translate",
                "法术", "施法", "仪式", "神龛", "神庙", "祈祷", "征兆", "结界", "符文", "圣物", "卷轴", "药剂", "译"))
            Add("magic-planes-pantheons");
        if (ContainsAny(a, "poison", "venom", "antidote", "curse", "plague", "disease", "blight", "fever", "madness", "毒", "解毒", "诅咒", "瘟疫", "疫病", "枯萎", "高烧", "疯狂"))
            Add("poisons-diseases-curses");
        // On an opening turn this chapter is usually already picked, so this Add changes nothing
        // then.
        if (world.Spine.TurnsSinceShift >= 2 || world.Spine.Clues.Any(c => !c.Revealed))
            Add("spiral-lore-clues");
        // Already present if a failed roll added it earlier.
        if (world.Spine.TurnsSinceShift >= WorldSpine.StallThresholdTurns)
            Add("gm-moves-pacing");

        return picked;
    }

    /// <summary>
    /// Formats the selected chapters' text for prompt injection, within a character budget (each chapter is
    /// already abridged, but this also guards total context size on small local models).
    /// </summary>
    public string FormatChaptersForPrompt(IEnumerable<string> ids, int maxChars = 6800)
    {
        if (!HasContent)
            return "";
        var sb = new StringBuilder();
        sb.AppendLine(Core.Localization.Loc.IsChinese
            ? "# 参考地下城主指南与 SRD 5.2 规则（请无声化用其原则与规则，但务必全部以简体中文输出）"
            : "# CONSULTED DM GUIDE & SRD 5.2 REFERENCE (apply principles, lore & tables to guide the player)");
        // Counts chapters actually appended, so the first chapter is never skipped by the budget
        // check.
        var added = 0;
        foreach (var id in ids.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var text = ReadChapter(id);
            if (text.Length == 0)
                continue;
            // The budget includes the heading already in the builder.
            var remaining = maxChars - sb.Length;
            // After the first chapter, fewer than 800 characters left stops the loop. If 6500 of
            // 6800 are used, remaining is 300 and nothing more is added.
            if (added > 0 && remaining < 800)
                break;
            if (text.Length > remaining)
            {
                // At least 400 characters are kept, so a tiny or negative remainder can push the
                // output past maxChars. With 1000 left, a 3000-character chapter is cut to 1000
                // plus the marker.
                var keep = Math.Max(400, remaining);
                text = text[..Math.Min(text.Length, keep)].TrimEnd() + "\n*(trimmed)*";
            }
            sb.AppendLine(text).AppendLine();
            added++;
        }
        // If no id produced text, the heading is dropped as well and the result is empty.
        return added == 0 ? "" : sb.ToString().TrimEnd();
    }

    /// <summary>
    /// A vital counts as low when Fraction is at or below the threshold. An absent vital, or one
    /// with Max 0, never counts as low.
    /// </summary>
    private static bool LowVital(Character c, VitalKind kind, float threshold)
    {
        var v = c.Vital(kind);
        return v is not null && v.Max > 0 && v.Fraction <= threshold;
    }

    /// <summary>
    /// Exact set membership, used for the normalized skill names.
    /// </summary>
    private static bool HasAny(HashSet<string> set, params string[] targets)
        => targets.Any(set.Contains);

    /// <summary>
    /// Ordinal substring test against the lowercased action text; the Chinese words match as
    /// written.
    /// </summary>
    private static bool ContainsAny(string text, params string[] words)
        => words.Any(w => text.Contains(w, StringComparison.Ordinal));

    /// <summary>
    /// Mirrors toc.json. The empty defaults stand in for any field the file omits.
    /// </summary>
    private sealed record TocManifest
    {
        public string PdfPath { get; init; } = "";
        public string PageIndexPath { get; init; } = "";
        public string IndexMarkdownPath { get; init; } = "";
        public string AttributionPath { get; init; } = "";
        public List<ReferenceChapter> Chapters { get; init; } = [];
    }
}

/// <summary>
/// One toc.json chapter entry. File is resolved against the reference directory by ReadChapter,
/// while Id, Title, SrdPages and When feed the prompt index.
/// </summary>
public sealed record ReferenceChapter
{
    /// <summary>
    /// Compared without regard to case throughout the compendium.
    /// </summary>
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string File { get; init; } = "";
    public List<string> SourceFiles { get; init; } = [];
    public string SrdPages { get; init; } = "";
    public string When { get; init; } = "";
    public List<string> Keywords { get; init; } = [];
}
