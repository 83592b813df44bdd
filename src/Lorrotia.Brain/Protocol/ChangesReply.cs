using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lorrotia.Core.Changes;

namespace Lorrotia.Brain.Protocol;

/// <summary>
/// Reply from the Integrate exchange: the emitted WorldChanges for the turn's outcome —
/// everything the turn resolves that the world still remembers afterward (objects the
/// player holds, opened doors, furniture, newly spawned people, mood, ...). Intent and
/// scene narration don't count. The Presenter (a separate, later exchange) finds
/// Character-changes to <c>location:@player</c> in this list to decide whether the
/// player's portrait changed and needs a new image.
/// </summary>
public sealed record ChangesReply
{
    public string Summary { get; init; } = "";             // one-line dev log of what Integrate decided
    /// <summary>
    /// Initializers keep these lists non-null when the reply omits them; an empty Changes means the
    /// turn left nothing the world remembers afterward.
    /// </summary>
    public List<WorldChange> Changes { get; init; } = new();
    public List<string> Problems { get; init; } = new();    // per-change validation failures, echoed back
}
