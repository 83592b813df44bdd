/*
 * Translates between the English skill names used by the rules and their Chinese names, maps
 * Chinese ability names to the Ability enum, and builds the one-line texts shown for checks and
 * game events. Each text builder reads IsChinese at call time, so the language in effect for the
 * current flow decides the output. Who replaces the player's name with "You" or "你", and the
 * English builders then pick "have"/"has" or "are"/"is" to agree with it.
 */
using Lorrotia.Core.Characters;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Localization;

public static partial class Loc
{
    // ---------------------------------------------------------------------
    // D20 skill names (English constants from Abilities.Skills).
    // ---------------------------------------------------------------------

    private static readonly IReadOnlyDictionary<string, string> SkillEnToZh =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Athletics"] = "运动",
            ["Acrobatics"] = "体操",
            ["Sleight of Hand"] = "巧手",
            ["Stealth"] = "隐匿",
            ["Arcana"] = "奥秘",
            ["History"] = "历史",
            ["Investigation"] = "调查",
            ["Nature"] = "自然",
            ["Religion"] = "宗教",
            ["Animal Handling"] = "驯兽",
            ["Insight"] = "洞悉",
            ["Medicine"] = "医药",
            ["Perception"] = "察觉",
            ["Survival"] = "求生",
            ["Deception"] = "欺瞒",
            ["Intimidation"] = "威吓",
            ["Performance"] = "表演",
            ["Persuasion"] = "游说",
        };

    /// <summary>
    /// Reverse lookup built from the English table; its Chinese values must stay distinct, or
    /// ToDictionary throws when the class is first used.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SkillZhToEn =
        SkillEnToZh.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// All six abilities are listed, so the indexer in SkillDisplayZh always finds an entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<Ability, string> AbilityToZh =
        new Dictionary<Ability, string>
        {
            [Ability.Strength] = "力量",
            [Ability.Dexterity] = "敏捷",
            [Ability.Constitution] = "体质",
            [Ability.Intelligence] = "智力",
            [Ability.Wisdom] = "感知",
            [Ability.Charisma] = "魅力",
        };

    private static readonly IReadOnlyDictionary<string, Ability> AbilityZhToEnum =
        AbilityToZh.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null both for a null argument and for a name that is not one of the listed skills.
    /// </summary>
    public static string? SkillNameZh(string englishSkill) =>
        englishSkill is not null && SkillEnToZh.TryGetValue(englishSkill.Trim(), out var zh) ? zh : null;

    /// <summary>
    /// On a miss the out value is null despite its non-nullable type, so read it only after a true
    /// result.
    /// </summary>
    public static bool TryResolveChineseSkill(string name, out string englishSkill) =>
        SkillZhToEn.TryGetValue(name.Trim(), out englishSkill!);

    /// <summary>
    /// On a miss the out value is the enum default, Strength, so read it only after a true result.
    /// </summary>
    public static bool TryResolveChineseAbility(string name, out Ability ability) =>
        AbilityZhToEnum.TryGetValue(name.Trim(), out ability);

    /// <summary>Chinese name of a skill or ability (full or three-letter English ability name); anything else comes back trimmed.</summary>
    public static string SkillDisplayZh(string rawSkill)
    {
        var trimmed = rawSkill.Trim();
        // Skill names are tried first, so "Stealth" gives 隐匿 and is not treated as a prefix of
        // Strength.
        if (SkillEnToZh.TryGetValue(trimmed, out var zh)) return zh;
        foreach (var ability in Enum.GetValues<Ability>())
        {
            var abilityName = ability.ToString();
            // The prefix test matches only inputs of exactly three letters, since a longer input
            // can't equal a three-character slice: "con" gives 体质 and "Luck" comes back unchanged.
            if (abilityName.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
                || (trimmed.Length >= 3 && abilityName[..3].Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
                return AbilityToZh[ability];
        }
        return trimmed;
    }

    // ---------------------------------------------------------------------
    // One-line check receipts (CheckResolver).
    // ---------------------------------------------------------------------

    public static string CheckSummary(string skill, int natural, int modifier, int total, int dc,
        bool critSuccess, bool critFail, bool success)
    {
        // Sign and size are printed separately, so a modifier of −2 reads "12 - 2 = 10" rather
        // than "12 + -2 = 10".
        var sign = modifier >= 0 ? "+" : "-";
        var mod = Math.Abs(modifier);
        if (!IsChinese)
        {
            // Critical success is tested before critical failure, so it wins if both flags are
            // set.
            var word = critSuccess ? "critical success" : critFail ? "critical failure" : success ? "success" : "failure";
            return $"{skill} check: {natural} {sign} {mod} = {total} vs DC {dc} — {word}";
        }
        var wordZh = critSuccess ? "大成功" : critFail ? "大失败" : success ? "成功" : "失败";
        // The skill passes through SkillDisplayZh so English-stored names appear in Chinese.
        return $"{SkillDisplayZh(skill)}检定：{natural} {sign} {mod} = {total} 对 难度 {dc} —— {wordZh}";
    }

    // ---------------------------------------------------------------------
    // Event-bus bodies.
    // ---------------------------------------------------------------------

    public static string Who(WorldState world, Character c) =>
        c.Id == world.PlayerId ? Pick("You", "你") : c.Name;

    public static string VitalChanged(WorldState world, Character who, VitalKind vital, int moved)
    {
        var name = Who(world, who);
        if (!IsChinese)
        {
            var label = vital.ToString().ToLowerInvariant();  // "health", "food"
            // A zero change falls to the "lost" branch and prints "lost 0".
            return moved > 0 ? $"{name} gained {moved} {label}." : $"{name} lost {-moved} {label}.";
        }
        var v = VitalLowerZh(vital);
        return moved > 0 ? $"{name}恢复了 {moved} 点{v}。" : $"{name}失去了 {-moved} 点{v}。";
    }

    public static string ItemPickedUp(WorldState world, Character who, int count, string item) =>
        IsChinese
            ? $"{Who(world, who)}获得了 {item} ×{count}。"
            : $"{Who(world, who)} picked up {count} {item}.";

    public static string ItemRemoved(WorldState world, Character who, int count, string item) =>
        IsChinese
            ? $"{Who(world, who)}失去了 {item} ×{count}。"
            : $"{Who(world, who)} no longer {(who.Id == world.PlayerId ? "have" : "has")} {count} {item}.";

    public static string CoinsChanged(WorldState world, Character who, int delta)
    {
        var name = Who(world, who);
        // A zero delta counts as a gain.
        if (!IsChinese) return delta >= 0 ? $"{name} gained {delta} coins." : $"{name} spent {-delta} coins.";
        return delta >= 0 ? $"{name}获得了 {delta} 枚钱币。" : $"{name}花费了 {-delta} 枚钱币。";
    }

    public static string MovedToPlayer(string placeName) =>
        IsChinese ? $"你来到了{placeName}。" : $"You are now at {placeName}.";

    public static string ConditionAdded(WorldState world, Character who, string condition)
    {
        // "are" agrees with the "You" that Who returns for the player.
        if (!IsChinese) return $"{Who(world, who)} {(who.Id == world.PlayerId ? "are" : "is")} now {condition}.";
        return $"{Who(world, who)}陷入了「{condition}」状态。";
    }

    public static string ConditionRemoved(WorldState world, Character who, string condition)
    {
        if (!IsChinese) return $"{Who(world, who)} {(who.Id == world.PlayerId ? "are" : "is")} no longer {condition}.";
        return $"{Who(world, who)}解除了「{condition}」状态。";
    }

    /// <summary>
    /// Always phrased in the second person, so it assumes the title belongs to the player.
    /// </summary>
    public static string TitleChanged(string title) => IsChinese ? $"你的称号变为「{title}」。" : $"You are now known as {title}.";

    public static string ThreadOpened(string title) =>
        IsChinese ? $"新线索：{title}" : $"New thread: {title}";

    public static string ThreadClosed(ThreadStatus status, string title) =>
        IsChinese
            ? (status == ThreadStatus.Failed ? $"线索已中断：{title}" : $"线索已完结：{title}")
            : $"Thread {status.ToString().ToLowerInvariant()}: {title}";
}
