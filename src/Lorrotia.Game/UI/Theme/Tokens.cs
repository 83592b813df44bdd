/*
 * Design constants for the UI: colours parsed from hex strings, icon levels, unscaled font sizes,
 * layout sizes, corner radii and animation durations in seconds. ThemeFactory reads them through
 * the alias T, and Motion uses Reveal and Quick as its default tween lengths. Colours are static
 * readonly because Color cannot be const. Numbers are const, which lets them serve as default
 * parameter values, as Motion's do.
 */
using Godot;

namespace Lorrotia.Game.UI.Theme;

public static class Tokens
{
    // Surfaces — warm near-black, never pure black or blue-black.
    public static readonly Color Canvas = new("#0E0D0C");
    public static readonly Color CanvasDeep = new("#0B0A09");
    public static readonly Color CanvasTop = new("#100F0E");
    public static readonly Color Surface = new("#131210");
    public static readonly Color SurfaceRaised = new("#1A1714");
    public static readonly Color Line = new("#3B342B");
    public static readonly Color LineBright = new("#73604B");

    // Text
    public static readonly Color Ivory = new("#E6D9C8");
    public static readonly Color IvoryMuted = new("#C8B9A5");
    public static readonly Color Secondary = new("#A79784");
    public static readonly Color Tertiary = new("#756B60");

    // Gold — the single atmospheric colour.
    public static readonly Color Gold = new("#BAA081");
    public static readonly Color GoldBright = new("#D6B98F");
    public static readonly Color GoldDim = new("#756148");
    public static readonly Color GoldGlow = new("#E2C08F");

    // Controls
    public static readonly Color InputBg = new("#141210");
    public static readonly Color ActiveBg = new("#211B15");
    public static readonly Color Danger = new("#AE625C");
    public static readonly Color Success = new("#829279");
    public static readonly Color Placeholder = new("#8B7B6E");
    public static readonly Color Selection = new("#6A5340");

    /// <summary>
    /// The two-argument constructor takes the hex RGB and a separate alpha. These translucent
    /// colours blend with whatever lies beneath, so their visible shade depends on the surface
    /// behind them.
    /// </summary>
    public static readonly Color HeaderRule = new("#A78864", 0.23f);
    public static readonly Color ComposerBorder = new("#9A7951", 0.49f);
    public static readonly Color ComposerDivider = new("#916E4E", 0.55f);
    /// <summary>
    /// ComposerBg has 0.83 alpha, so the Composer panel that ThemeFactory fills with it lets the
    /// page show through slightly.
    /// </summary>
    public static readonly Color ComposerBg = new("#0F0E0D", 0.83f);
    public static readonly Color SubmitBorder = new("#A0815C", 0.14f);
    public static readonly Color SubmitBg = new("#211D1A");
    public static readonly Color Glow = new("#CDA770", 0.27f);

    // Icons — one rest value and one hover value, used everywhere.
    public const float IconRest = 0.76f;
    public const float IconHover = 1f;
    /// <summary>
    /// A third level below IconRest's 0.76.
    /// </summary>
    public const float IconDim = 0.45f;

    // Type roles
    public const int SizeReading = 26;
    public const int SizeAction = 26;
    public const int SizeName = 30;
    public const int SizeSubtitle = 22;
    /// <summary>
    /// ThemeFactory uses this, through Typography.Scaled, as the theme's default font size and the
    /// plain Label size.
    /// </summary>
    public const int SizeInterface = 19;
    public const int SizePageTitle = 56;
    public const int SizeCaption = 21;
    /// <summary>
    /// Used for the Tab button variation's font size.
    /// </summary>
    public const int SizeTab = 20;
    public const int SizeEntryTitle = 27;
    public const int SizeEntryBody = 19;
    public const int SizeTag = 18;
    public const int SizeChapterTitle = 32;
    public const int SizeChapterLine = 21;
    public const int SizeSynopsis = 21;
    public const int SizeMarginNote = 17;
    public const int SizeSectionTitle = 24;

    // Layout
    public const int HeaderHeight = 96;
    public const int HeaderPadX = 60;
    public const int MedallionSize = 80;
    public const int NavIconSize = 38;
    public const int PageGutter = 92;
    public const int StoryTop = 64;
    public const int ColumnMax = 900;
    public const int PageMax = 1180;
    public const int ParagraphGap = 30;
    public const int ComposerHeight = 80;
    public const int ComposerMarginX = 48;
    public const int ComposerBottom = 34;

    // Corner radii
    public const int RadiusPanel = 18;
    public const int RadiusInput = 20;
    /// <summary>
    /// The Outline button radius. ThemeFactory's FocusRing(14) for Outline matches this value.
    /// </summary>
    public const int RadiusButton = 14;
    /// <summary>
    /// Used for every tab state box; the tab focus ring uses the same 6.
    /// </summary>
    public const int RadiusTab = 6;

    /// <summary>
    /// Motion.To's default duration.
    /// </summary>
    public const float Quick = 0.21f;     // hover, focus, state changes
    /// <summary>
    /// Motion.FadeIn's default duration; it is short enough that a reveal starting after a Stagger
    /// delay still overlaps the next one.
    /// </summary>
    public const float Reveal = 0.65f;    // screen entries
    public const float Stagger = 0.14f;   // between entrance items
    public const float ArtFade = 1.4f;    // story-art image fade-in
}
