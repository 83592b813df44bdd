/*
 * Maps each text style to a font role, pixel size, colour and extra line spacing, then scales
 * sizes by the player's text-scale setting. Spec picks the values from a switch, and any style it
 * doesn't list falls back to the reading font at 19 in ivory. Size runs Spec's size through
 * Scaled, so callers get a size already adjusted for the current setting.
 */
using Godot;
using Lorrotia.Core.Localization;

namespace Lorrotia.Game.UI.Theme;

/// <summary>
/// LineSpacing stays 0 for styles whose switch arm gives no fourth value.
/// </summary>
public sealed record StyleSpec(FontRole Font, int Size, Color Color, int LineSpacing = 0);

public static class Typography
{
    /// <summary>
    /// 样式点规格。CJK 正文比西文需要更大的 line_spacing（字面意义大子更挤）。
    /// </summary>
    public static StyleSpec Spec(TextStyle style)
    {
        // Only the arms that add cjkLine get the extra space. For example, Reading gets 7 in other
        // languages and 10 in Chinese, while Caption's fixed 3 never changes.
        int cjkLine = Loc.IsChinese ? 3 : 0;
        return style switch
        {
            TextStyle.Reading        => new(FontRole.Reading,         Tokens.SizeReading, Tokens.Ivory,       7 + cjkLine),
            TextStyle.ReadingMuted   => new(FontRole.Reading,         20, Tokens.IvoryMuted,  5 + cjkLine),
            TextStyle.Name           => new(FontRole.DisplayMedium,   Tokens.SizeName, Tokens.Ivory),
            TextStyle.Subtitle       => new(FontRole.DisplayItalic,   Tokens.SizeSubtitle, Tokens.Secondary,  0),
            TextStyle.Action         => new(FontRole.DisplayItalic,   Tokens.SizeAction, Tokens.IvoryMuted, 4 + cjkLine),
            TextStyle.PageTitle      => new(FontRole.DisplayMedium,   Tokens.SizePageTitle, Tokens.Ivory),
            TextStyle.Caption        => new(FontRole.DisplayItalic,   Tokens.SizeCaption, Tokens.Secondary,  3),
            TextStyle.SectionTitle   => new(FontRole.DisplayMedium,   Tokens.SizeSectionTitle, Tokens.GoldBright),
            TextStyle.EntryTitle     => new(FontRole.DisplayMedium,   Tokens.SizeEntryTitle, Tokens.Ivory),
            TextStyle.EntryBody      => new(FontRole.Reading,         Tokens.SizeEntryBody, Tokens.Secondary,  5 + cjkLine),
            TextStyle.Tag            => new(FontRole.DisplayItalic,   Tokens.SizeTag, Tokens.Gold),
            TextStyle.Interface      => new(FontRole.Display,         20, Tokens.IvoryMuted),
            TextStyle.Meta           => new(FontRole.DisplayItalic,   18, Tokens.Tertiary),
            TextStyle.ChapterNumeral => new(FontRole.DisplaySemibold, 18, Tokens.GoldDim),
            TextStyle.ChapterTitle   => new(FontRole.DisplayMedium,   Tokens.SizeChapterTitle, Tokens.Ivory),
            TextStyle.ChapterLine    => new(FontRole.DisplayItalic,   Tokens.SizeChapterLine, Tokens.Secondary),
            TextStyle.Synopsis       => new(FontRole.Reading,         Tokens.SizeSynopsis, Tokens.IvoryMuted,6 + cjkLine),
            TextStyle.MarginNote     => new(FontRole.DisplayItalic,   Tokens.SizeMarginNote, Tokens.Tertiary),
            _                        => new(FontRole.Reading,         19, Tokens.Ivory),
        };
    }

    /// <summary>
    /// Clamping keeps any saved scale within 0.8–1.4. For example, size 20 at scale 2.0 becomes 28,
    /// and at 0.5 it becomes 16. Rounding turns 19 × 1.25 = 23.75 into 24.
    /// </summary>
    public static int Scaled(int size) =>
        Mathf.RoundToInt(size * Mathf.Clamp(Boot.PlayerSettings.Current.TextScale, 0.8f, 1.4f));

    public static int Size(TextStyle style) => Scaled(Spec(style).Size);
}
