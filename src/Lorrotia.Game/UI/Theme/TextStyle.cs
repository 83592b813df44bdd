using Godot;
using static Lorrotia.Game.UI.Theme.Tokens;

namespace Lorrotia.Game.UI.Theme;

/// <summary>The font families the theme carries.</summary>
public enum FontRole { Reading, ReadingItalic, ReadingMedium, Display, DisplayMedium, DisplaySemibold, DisplayItalic, DisplayItalicMedium }

/// <summary>
/// Every text role the game uses.
/// </summary>
public enum TextStyle
{
    /// <summary>The narration itself.</summary>
    Reading,
    /// <summary>Narration still in view but already read.</summary>
    ReadingMuted,
    /// <summary>Dialogue naming its speaker.</summary>
    Name,
    /// <summary>A character's standing — what they know, how they're doing.</summary>
    Subtitle,
    /// <summary>Dialogue's reply choices and Take-a-note.</summary>
    Action,
    /// <summary>Page titles.</summary>
    PageTitle,
    /// <summary>Small captions.</summary>
    Caption,

    // Cast
    SectionTitle,
    EntryTitle,
    EntryBody,
    Tag,

    // Chrome
    Interface,

    // Reading
    /// <summary>Reading chrome's small labels.</summary>
    Meta,
    /// <summary>
    /// A new style also needs an arm in Typography.Spec; without one it falls to the fallback
    /// there: the Reading font at size 19 in Ivory, with no added line spacing.
    /// </summary>
    ChapterNumeral,
    ChapterTitle,
    ChapterLine,
    Synopsis,
    MarginNote,
}
