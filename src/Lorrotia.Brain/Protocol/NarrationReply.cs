/*
 * Holds one narration reply: player-facing prose, an optional image prompt, emitted world changes,
 * action options and problems from rejected changes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Views;

namespace Lorrotia.Brain.Protocol;

public sealed record NarrationReply
{
    public string Narration { get; init; } = "";
    public string? Image { get; init; }                    // optional two-sentence image-prompt
    /// <summary>
    /// The lists start empty, so a reply that omits them still yields non-null lists.
    /// </summary>
    public List<WorldChange> Changes { get; init; } = new();
    public List<ActionOption> Actions { get; init; } = new();
    public List<string> Problems { get; init; } = new();   // echoed back if some changes were rejected
}
