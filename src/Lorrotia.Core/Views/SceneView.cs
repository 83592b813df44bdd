/*
 * Immutable snapshot of one location for display: its text, the people present, its exits and its
 * features.
 */
namespace Lorrotia.Core.Views;

public sealed record SceneView(
    string LocationId,
    string LocationName,
    string Description,
    IReadOnlyList<PersonView> People,
    IReadOnlyList<ExitView> Exits,
    IReadOnlyList<string> Features);

public sealed record PersonView(string Id, string Name, string Summary, string Mood);

/// <summary>
/// Holds the same id-and-name pair that SceneView holds for its own location.
/// </summary>
public sealed record ExitView(string LocationId, string Name);
