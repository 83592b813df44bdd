using Lorrotia.Core.Story;

namespace Lorrotia.Core.Views;

/// <summary>A note as the player sees it.</summary>
public sealed record NoteView(
    string Id,
    NoteCategory Category,
    string Title,
    string Text,
    string About,
    bool Pinned,
    string When,
    IReadOnlyList<string> Ingredients,
    IReadOnlyList<string> Tags,
    NoteSource Source);
