using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lorrotia.Core.Rules;

namespace Lorrotia.Brain.Protocol;

public sealed record IntentReply
{
    public string Echo { get; init; } = "";               // restatement of what the player did
    public string Summary { get; init; } = "";             // Judge summary, surfaced as a toast in the UI
    public List<CheckRequest> Checks { get; init; } = new();
    public List<string> Refs { get; init; } = new();       // ids like "loc:light_switch", "loc:the_door"
    /// <summary>
    /// When the reply omits Minutes the initializer leaves 5; any value sent, including 0, replaces
    /// it.
    /// </summary>
    public int Minutes { get; init; } = 5;                 // trivial default; prompts ask for a real value
}
