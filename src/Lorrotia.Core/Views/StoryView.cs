/*
 * Groups a world's premise, date label, chapters, lines and image as immutable records.
 */
namespace Lorrotia.Core.Views;

public sealed record StoryView(
    string WorldName,
    string Premise,
    string DateLabel,
    IReadOnlyList<ChapterView> Chapters,
    IReadOnlyList<StoryLine> Lines,
    string Image);

/// <summary>
/// Number and Numeral are independent fields, and nothing here keeps them consistent.
/// </summary>
public sealed record ChapterView(int Number, string Numeral, string Title, string Description, string Synopsis, string When);
