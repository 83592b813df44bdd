namespace Lorrotia.Core.Story;

/// <summary>The section of the pad a note belongs to.</summary>
public enum NoteCategory { Hub, Recipe, Knowledge, Archive }

/// <summary>
/// Where a note entered the pad: from the narrator or from the player.
/// </summary>
public enum NoteSource { Ai, Player }
