namespace Lorrotia.Brain.Protocol;

/// <summary>
/// Unlike the other replies, these values carry no empty-string defaults.
/// </summary>
public sealed record ChapterReply(string Title, string Description, string Synopsis);
// Description is exactly two sentences (the hook). Synopsis is a paragraph of backstory
// and the goal — injected into the system prompt, never shown to the player.
