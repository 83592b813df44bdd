/*
 * Bundles identity, story, inventory, card lists, notes, threads, scene, feed and actions into one
 * immutable snapshot.
 */
namespace Lorrotia.Core.Views;

/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record GameView(
    IdentityView Identity,
    StoryView Story,
    InventoryView Inventory,
    IReadOnlyList<PersonCard> People,
    IReadOnlyList<PlaceCard> Places,
    IReadOnlyList<NoteView> Notes,
    IReadOnlyList<ThreadView> Threads,
    BackgroundView Background,
    bool Busy,
    HudView Hud,
    SceneView Scene,
    IReadOnlyList<FeedLine> Feed,
    IReadOnlyList<ActionOption> Actions);
