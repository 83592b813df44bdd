using System;
using System.Collections.Generic;
using Godot;

namespace Lorrotia.Game.UI.Theme;

/// <summary>字体角色 → 可变字体文件 + 字重。</summary>
public static class Fonts
{
    private static readonly Dictionary<FontRole, Font> Cache = new();
    /// <summary>
    /// CJK fallback fonts keyed by weight and shared across roles, so Reading and Display at 400
    /// reuse one SystemFont; ClearCache leaves this dictionary untouched.
    /// </summary>
    private static readonly Dictionary<int, SystemFont> CjkFallbacks = new();
    /// <summary>
    /// Ordered family names handed to SystemFont, which picks an installed match;
    /// AllowSystemFallback lets it look further when none is present.
    /// </summary>
    private static readonly string[] CjkFontNames =
    {
        "Songti SC", "STSong", "Noto Serif CJK SC", "Source Han Serif SC",
        "Songti TC", "PingFang SC", "STHeiti", "Microsoft YaHei", "SimSun",
    };

    /// <summary>切换确定性页语言时清空缓存；下一次页 reload 会按当前字体回退链重建。</summary>
    public static void ClearCache() => Cache.Clear();

    /// <summary>
    /// Looks up the role in Cache first, so each role builds its FontVariation once until
    /// ClearCache empties the cache.
    /// </summary>
    public static Font Get(FontRole role)
    {
        if (Cache.TryGetValue(role, out var cached)) return cached;
        // Any role not listed falls back to EB Garamond at weight 400, the same as Reading.
        var (file, weight) = role switch
        {
            FontRole.Reading           => ("EBGaramond-Variable", 400),
            FontRole.ReadingItalic     => ("EBGaramond-Italic-Variable", 400),
            FontRole.ReadingMedium     => ("EBGaramond-Variable", 500),
            FontRole.Display           => ("CormorantGaramond-Variable", 400),
            FontRole.DisplayMedium     => ("CormorantGaramond-Variable", 500),
            FontRole.DisplaySemibold   => ("CormorantGaramond-Variable", 600),
            FontRole.DisplayItalic     => ("CormorantGaramond-Italic-Variable", 400),
            FontRole.DisplayItalicMedium=>("CormorantGaramond-Italic-Variable", 500),
            _                          => ("EBGaramond-Variable", 400),
        };
        var ff = GD.Load<FontFile>($"res://assets/fonts/{file}.ttf");
        // Sets the OpenType "wght" axis on the variable font; for example, DisplaySemibold becomes
        // CormorantGaramond at 600.
        var font = new FontVariation { BaseFont = ff, VariationOpentype = new Godot.Collections.Dictionary { { "wght", weight } } };
        // Glyphs missing from the Latin font, such as Chinese text, come from a system font of the
        // same weight; italic roles still get this upright fallback.
        font.Fallbacks = new Godot.Collections.Array<Font> { GetCjkFallback(weight) };
        Cache[role] = font;
        return font;
    }

    private static SystemFont GetCjkFallback(int weight)
    {
        if (CjkFallbacks.TryGetValue(weight, out var cached)) return cached;
        var font = new SystemFont
        {
            FontNames = CjkFontNames,
            FontWeight = weight,
            FontItalic = false,
            AllowSystemFallback = true,
            GenerateMipmaps = true,
            SubpixelPositioning = TextServer.SubpixelPositioning.Auto,
        };
        CjkFallbacks[weight] = font;
        return font;
    }
}
