using Godot;
using Lorrotia.Core.Localization;

namespace Lorrotia.Game.UI.Theme;

public sealed record StyleSpec(FontRole Font, int Size, Color Color, int LineSpacing = 0);

public static class Typography
{
    /// <summary>
    /// 样式点规格。CJK 正文比西文需要更大的 line_spacing（字面意义大子更挤）。
    /// </summary>
    public static StyleSpec Spec(TextStyle style)
    {
        int cjkLine = Loc.IsChinese ? 3 : 0;
        return style switch
        {
            TextStyle.Reading        => new(FontRole.Reading,         26, Tokens.Ivory,       7 + cjkLine),
            TextStyle.ReadingMuted   => new(FontRole.Reading,         20, Tokens.IvoryMuted,  5 + cjkLine),
            TextStyle.Name           => new(FontRole.DisplayMedium,   30, Tokens.Ivory),
            TextStyle.Subtitle       => new(FontRole.DisplayItalic,   22, Tokens.Secondary,  0),
            TextStyle.Action         => new(FontRole.DisplayItalic,   26, Tokens.IvoryMuted, 4 + cjkLine),
            TextStyle.PageTitle      => new(FontRole.DisplayMedium,   56, Tokens.Ivory),
            TextStyle.Caption        => new(FontRole.DisplayItalic,   21, Tokens.Secondary,  3),
            TextStyle.SectionTitle   => new(FontRole.DisplayMedium,   24, Tokens.GoldBright),
            TextStyle.EntryTitle     => new(FontRole.DisplayMedium,   27, Tokens.Ivory),
            TextStyle.EntryBody      => new(FontRole.Reading,         19, Tokens.Secondary,  5 + cjkLine),
            TextStyle.Tag            => new(FontRole.DisplayItalic,   18, Tokens.Gold),
            TextStyle.Interface      => new(FontRole.Display,         20, Tokens.IvoryMuted),
            TextStyle.Meta           => new(FontRole.DisplayItalic,   18, Tokens.Tertiary),
            TextStyle.ChapterNumeral => new(FontRole.DisplaySemibold, 18, Tokens.GoldDim),
            TextStyle.ChapterTitle   => new(FontRole.DisplayMedium,   32, Tokens.Ivory),
            TextStyle.ChapterLine    => new(FontRole.DisplayItalic,   21, Tokens.Secondary),
            TextStyle.Synopsis       => new(FontRole.Reading,         21, Tokens.IvoryMuted,6 + cjkLine),
            TextStyle.MarginNote     => new(FontRole.DisplayItalic,   17, Tokens.Tertiary),
            _                        => new(FontRole.Reading,         19, Tokens.Ivory),
        };
    }

    public static int Scaled(int size) =>
        Mathf.RoundToInt(size * Mathf.Clamp(Boot.PlayerSettings.Current.TextScale, 0.8f, 1.4f));

    public static int Size(TextStyle style) => Scaled(Spec(style).Size);
}
