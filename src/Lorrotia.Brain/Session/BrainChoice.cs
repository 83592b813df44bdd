using Lorrotia.Brain.Transport;

namespace Lorrotia.Brain.Session;

/// <summary>What the player chose: a storyteller provider and (optionally) the one model it should use.</summary>
public sealed record BrainChoice(string Provider, string Model)
{
    /// <summary>
    /// Built on every call; the record itself stores only the two names.
    /// </summary>
    public IModelTransport CreateTransport() => Providers.Create(Provider, Model);
    public override string ToString() => $"{Provider} ({Model})";
}
