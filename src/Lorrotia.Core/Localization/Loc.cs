using System.Text;
using System.Text.RegularExpressions;
using Lorrotia.Core.Characters;
using Lorrotia.Core.Items;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Localization;

/// <summary>Views over the data model that differ by language: translated word banks, day labels, mechanics prose.</summary>
public static partial class Loc
{
    /// <summary>
    /// A value set on an AsyncLocal inside an awaited method is not seen by its caller, but a
    /// change to a shared box is. That is why Current mutates this box instead of replacing it.
    /// </summary>
    private sealed class Box
    {
        public Box(GameLanguage value) => Value = value;
        public GameLanguage Value { get; set; }
    }

    private sealed class Scope : IDisposable
    {
        private Box? _previous;
        public Scope(Box? previous) => _previous = previous;
        /// <summary>
        /// Restores the box that was active before Use, so nested scopes must be disposed innermost
        /// first. If an outer scope is disposed first, the inner one's disposal reinstates the
        /// outer box.
        /// </summary>
        public void Dispose() => Scoped.Value = _previous;
    }

    // AsyncLocal so an async flow that installed a scope with Use sees exactly the language it asked for.
    // The box is mutable: changing the language inside a scope updates that scope for every later step.
    private static readonly AsyncLocal<Box?> Scoped = new();

    // Process-wide fallback for flows without a scope, seeded from the environment.
    private static GameLanguage _global = FromEnvironment().GetValueOrDefault();

    /// <summary>Language of the current async flow. Without an active scope this is the process-wide
    /// fallback, seeded from <see cref="FromEnvironment"/>. Setting it changes the active scope's
    /// language, or the fallback when no scope is active.</summary>
    public static GameLanguage Current
    {
        // Without a scope this reads the fallback, which is default(GameLanguage) when
        // LORROTIA_LANG is unset or empty.
        get => Scoped.Value?.Value ?? _global;
        // Outside any scope, the setter changes the language for every flow that has no scope.
        set { var box = Scoped.Value; if (box is not null) box.Value = value; else _global = value; }
    }

    /// <summary>
    /// Reads the <c>LORROTIA_LANG</c> environment variable (<c>en</c> / <c>zh</c>); null when it is unset or empty.
    /// Seeds the process-wide fallback language.
    /// </summary>
    public static GameLanguage? FromEnvironment()
    {
        var value = Environment.GetEnvironmentVariable("LORROTIA_LANG");
        // Any other non-empty value, including whitespace or an unknown code, becomes English
        // through Parse.
        return string.IsNullOrEmpty(value) ? null : Parse(value);
    }

    /// <summary>True when the current language is Simplified Chinese.</summary>
    public static bool IsChinese => Current == GameLanguage.SimplifiedChinese;

    /// <summary>Sets the language for the current async flow until the returned scope is disposed.</summary>
    public static IDisposable Use(GameLanguage language)
    {
        var previous = Scoped.Value;
        // Each call gets a new box, so setting Current inside this scope never alters the
        // enclosing scope's language.
        Scoped.Value = new Box(language);
        return new Scope(previous);
    }

    public static GameLanguage Parse(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return GameLanguage.English;
        // Only these spellings, after trimming and lower-casing, select Chinese; everything else
        // is English.
        return code.Trim().ToLowerInvariant() switch
        {
            "zh" or "zh-cn" or "zh_cn" or "zh-hans" or "cn" or "chinese" or "简体中文" or "中文" => GameLanguage.SimplifiedChinese,
            _ => GameLanguage.English,
        };
    }

    /// <summary>The two-letter code stored in <c>campaign.json</c> and accepted by <see cref="Parse"/>.</summary>
    public static string Code(GameLanguage language) => language == GameLanguage.SimplifiedChinese ? "zh" : "en";

    public static string DisplayName(GameLanguage language) =>
        language == GameLanguage.SimplifiedChinese ? "简体中文" : "English";

    /// <summary>English outside Chinese mode.</summary>
    public static string Pick(string en, string zh) => IsChinese ? zh : en;

    /// <summary>
    /// Ignores Current, for text that must follow a given language rather than the flow's.
    /// </summary>
    public static string Pick(GameLanguage language, string en, string zh) =>
        language == GameLanguage.SimplifiedChinese ? zh : en;

    public static bool HasCjk(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // Only the basic CJK Unified Ideographs block counts. Text holding just Chinese
        // punctuation such as "，" or extension-block characters returns false.
        foreach (var c in text)
            if (c >= 0x4E00 && c <= 0x9FFF) return true;
        return false;
    }

    /// <summary>
    /// Runs of three or more ASCII letters — the shape of English prose. One- and two-letter runs
    /// are scale or roll notation (<c>CON +2</c>, <c>2d6</c>), which legitimately appear on a
    /// Chinese sheet and must not trip the check.
    /// </summary>
    [GeneratedRegex("[A-Za-z]{3,}")]
    private static partial Regex LatinWordPattern();

    /// <summary>
    /// For example, "CON +2" and "2d6" give false, while "Strength" gives true.
    /// </summary>
    public static bool HasLatinWords(string? text) => !string.IsNullOrEmpty(text) && LatinWordPattern().IsMatch(text);

    /// <summary>Chapter headings: "II" or "第二章". In English this stays a Roman numeral.</summary>
    public static string ChapterNumeral(int n)
    {
        if (!IsChinese) return Roman(n);
        // Zero and negatives stay plain digits without 第…章. From 1000 up, ToChineseNumber returns
        // digits, giving "第1000章".
        return n <= 0 ? n.ToString() : $"第{ToChineseNumber(n)}章";
    }

    public static string Roman(int n)
    {
        // Zero and negatives come back as plain digits. There is no upper bound, so 4000 gives
        // "MMMM".
        if (n <= 0) return n.ToString();
        // Must stay in descending order for the greedy loop. The subtractive pairs turn 1994 into
        // "MCMXCIV".
        ValueTuple<int, string>[] map =
        [
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"),
            (100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
            (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
        ];
        var sb = new StringBuilder();
        foreach (var (value, symbol) in map)
        {
            while (n >= value) { sb.Append(symbol); n -= value; }
        }
        return sb.ToString();
    }

    /// <summary>"初一" style Chinese numbers for day-of-month and chapter numbers (1–999).</summary>
    public static string ToChineseNumber(int n)
    {
        if (n <= 0) return n.ToString();
        string[] digits = ["零", "一", "二", "三", "四", "五", "六", "七", "八", "九"];
        if (n < 10) return digits[n];
        // Standalone teens drop the leading 一, so 12 gives 十二.
        if (n < 20) return n == 10 ? "十" : "十" + digits[n % 10];
        if (n < 100)
        {
            int tens = n / 10, ones = n % 10;
            // For example, 30 gives 三十 and 45 gives 四十五.
            return digits[tens] + "十" + (ones == 0 ? "" : digits[ones]);
        }
        if (n < 1000)
        {
            int hundreds = n / 100, rest = n % 100;
            if (rest == 0) return digits[hundreds] + "百";
            // A zero tens place is spoken, so 105 gives 一百零五.
            if (rest < 10) return digits[hundreds] + "百零" + digits[rest];
            // Inside hundreds the teens keep 一, so 110 gives 一百一十 and 115 gives 一百一十五.
            if (rest < 20) return digits[hundreds] + "百一十" + (rest == 10 ? "" : digits[rest % 10]);
            // For example, 250 gives 二百五十 through the two-digit branch.
            return digits[hundreds] + "百" + ToChineseNumber(rest);
        }
        return n.ToString();
    }

    /// <summary>e.g. "初春 · 第4日" / "Early Spring, day 4".</summary>
    public static string FormatClockDayLabel(GameClock clock)
    {
        if (!IsChinese)
        {
            // Days 1–30 are Early, 31–60 Mid and above 60 Late. FormatClockFullLabel and
            // SeasonTermZh use the same cut-offs and must change together.
            string band = clock.DayOfSeason switch { <= 30 => "Early", <= 60 => "Mid", _ => "Late" };
            return $"{band} {clock.Season}, day {clock.DayOfSeason}";
        }
        return $"{SeasonTermZh(clock.Season, clock.DayOfSeason)} · 第{clock.DayOfSeason}日";
    }

    /// <summary>e.g. "第1年 · 初春第4日 · 清晨 (07:00)" / "Early Spring, day 4, Year 1 · morning (07:00)".</summary>
    public static string FormatClockFullLabel(GameClock clock)
    {
        if (!IsChinese)
        {
            string band = clock.DayOfSeason switch { <= 30 => "Early", <= 60 => "Mid", _ => "Late" };
            return $"{band} {clock.Season}, day {clock.DayOfSeason}, Year {clock.Year} · {clock.TimeOfDay.ToString().ToLowerInvariant()} ({clock.Hour:00}:{clock.Minute:00})";
        }
        return $"第{clock.Year}年 · {SeasonTermZh(clock.Season, clock.DayOfSeason)}第{clock.DayOfSeason}日 · {TimeOfDayZh(clock.TimeOfDay)} ({clock.Hour:00}:{clock.Minute:00})";
    }

    /// <summary>Chapter span, compressed when both ends share a season and year: the end gives only its day.</summary>
    public static string FormatChapterWhen(long fromMinute, long toMinute)
    {
        var start = new GameClock { TotalMinutes = fromMinute };
        var end = new GameClock { TotalMinutes = toMinute };
        // When both ends give the same label, only one is shown.
        if (start.DayLabel == end.DayLabel) return start.DayLabel;
        return !IsChinese
            ? start.Season == end.Season && start.Year == end.Year
                ? $"{start.DayLabel} – day {end.DayOfSeason}"
                : start.DayLabel + " – " + end.DayLabel
            : start.Season == end.Season && start.Year == end.Year
                ? $"{start.DayLabel}—第{end.DayOfSeason}日"
                : start.DayLabel + "—" + end.DayLabel;
    }

    private static string SeasonTermZh(Season season, int dayOfSeason)
    {
        // The last third of Winter, and any unlisted season, fall to the final arm.
        int third = dayOfSeason <= 30 ? 0 : dayOfSeason <= 60 ? 1 : 2;
        return (season, third) switch
        {
            (Season.Spring, 0) => "初春",
            (Season.Spring, 1) => "仲春",
            (Season.Spring, _) => "暮春",
            (Season.Summer, 0) => "初夏",
            (Season.Summer, 1) => "仲夏",
            (Season.Summer, _) => "暮夏",
            (Season.Autumn, 0) => "初秋",
            (Season.Autumn, 1) => "仲秋",
            (Season.Autumn, _) => "深秋",
            (Season.Winter, 0) => "初冬",
            (Season.Winter, 1) => "隆冬",
            _ => "暮冬",
        };
    }

    /// <summary>
    /// Unlisted values read as night.
    /// </summary>
    private static string TimeOfDayZh(TimeOfDay tod) => tod switch
    {
        TimeOfDay.Night => "深夜",
        TimeOfDay.Dawn => "破晓",
        TimeOfDay.Morning => "清晨",
        TimeOfDay.Afternoon => "午后",
        TimeOfDay.Dusk => "黄昏",
        TimeOfDay.Evening => "入夜",
        _ => "深夜",
    };

    // ---------------------------------------------------------------------
    // Scalar labels the player sees in the HUD and the inspector.
    // ---------------------------------------------------------------------

    public static string Mood(int disposition) => disposition switch
    {
        <= -60 => Pick("hostile", "敌视"),
        <= -20 => Pick("wary", "戒备"),
        < 20 => Pick("neutral", "中立"),
        < 60 => Pick("friendly", "友善"),
        _ => Pick("devoted", "挚诚"),
    };

    /// <summary>
    /// Uses the same bands as Mood: up to -60, -59 to -20, -19 to 19, 20 to 59, and 60 up. For
    /// example, -20 is guarded and 20 is trusting.
    /// </summary>
    public static string TrustWord(int trust) => trust switch
    {
        <= -60 => Pick("distrustful", "猜忌"),
        <= -20 => Pick("guarded", "防备"),
        < 20 => Pick("untested", "未深交"),
        < 60 => Pick("trusting", "信任"),
        _ => Pick("confiding", "推心置腹"),
    };

    /// <summary>
    /// Unlisted kinds show their enum name untranslated in both languages.
    /// </summary>
    public static string VitalLabel(VitalKind kind) => kind switch
    {
        VitalKind.Health => Pick("Health", "生命"),
        VitalKind.Stamina => Pick("Stamina", "体力"),
        VitalKind.Food => Pick("Food", "饱食"),
        VitalKind.Water => Pick("Water", "饮水"),
        _ => kind.ToString(),
    };

    /// <summary>Chinese vital name used in event bodies.</summary>
    public static string VitalLowerZh(VitalKind kind) => kind switch
    {
        VitalKind.Health => "生命",
        VitalKind.Stamina => "体力",
        VitalKind.Food => "饱食",
        VitalKind.Water => "饮水",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Unlisted kinds show their lower-cased enum name in both languages.
    /// </summary>
    public static string ItemKindLabel(ItemKind kind) => kind switch
    {
        ItemKind.Misc => Pick("misc", "杂物"),
        ItemKind.Gear => Pick("gear", "装备"),
        ItemKind.Consumable => Pick("consumable", "消耗品"),
        ItemKind.Material => Pick("material", "材料"),
        ItemKind.Key => Pick("key", "钥匙"),
        ItemKind.Document => Pick("document", "文书"),
        ItemKind.Treasure => Pick("treasure", "珍宝"),
        _ => kind.ToString().ToLowerInvariant(),
    };

    public static string UnknownPlace => Pick("Unknown", "未知之地");

    public static string HudSubtitle(string title, int level) =>
        Pick($"{title} · level {level}", $"{title} · {level}级");
}
