using Lorrotia.Core.Story;

namespace Lorrotia.Core.Views;

/// <summary>
/// UI-agnostic view of one story line.
/// </summary>
#pragma warning disable CA1819
public sealed record StoryLine(
    int Seq,
    EntryKind Kind,
    string Text,
    string? Image);
#pragma warning restore CA1819

/// <summary>
/// UI-agnostic view of one notable person.
/// </summary>
#pragma warning disable CA1819
public sealed record PersonCard(
    string Id,
    string Name,
    string Who,
    string? Description,
    string Mood,
    string Trust,
    string? Role,
    string? Where,
    bool IsHere,
    bool Met,
    IReadOnlyList<string> Promises,
    IReadOnlyList<string> KnownFacts,
    IReadOnlyList<string> Notes);
#pragma warning restore CA1819

/// <summary>
/// UI-agnostic view of one exit from a place.
/// </summary>
public sealed record PlaceExitView(
    string Id,
    string Name,
    bool Visited,
    bool Known,
    string? Note);
