namespace Lorrotia.Core.Views;

/// <summary>Everything known about one place, shown as a card when you look around.</summary>
public sealed record PlaceCard(
    string Id,
    string Name,
    string Description,
    bool IsHere,
    bool Visited,
    IReadOnlyList<string> WaysOn,
    IReadOnlyList<PlaceExitView> ExitLinks,
    IReadOnlyList<string> Features,
    IReadOnlyList<string> StateNotes,
    IReadOnlyList<string> Notes);
