namespace Lorrotia.Brain.Transport;

/// <summary>One call to a model: the phase it serves, the system prompt and the user prompt.</summary>
public sealed record ModelRequest(BrainPhase Phase, string System, string User);

/// <summary>A model or transport failure; its message shows in the job log.</summary>
public sealed class BrainException(string message) : Exception(message);

/// <summary>Something that answers a model request with the model's final text.</summary>
public interface IModelTransport
{
    string Name { get; }

    Task<string> CompleteAsync(ModelRequest request, CancellationToken ct);

    /// <summary>Streams the reply: <paramref name="onPartial"/> always gets all the text so far.
    /// A transport that cannot stream hands it the whole text once.</summary>
    async Task<string> CompleteStreamingAsync(ModelRequest request, Action<string> onPartial, CancellationToken ct)
    {
        // This is the default for transports that don't stream. onPartial fires exactly once with
        // the final text, and not at all if CompleteAsync throws.
        string text = await CompleteAsync(request, ct);
        onPartial(text);
        return text;
    }
}
