namespace Lorrotia.Brain.Transport;

/// <summary>
/// The brain phase of a cloud request.
/// </summary>
public enum BrainPhase
{
    /// <summary>
    /// Listed first, so Intent is value 0, the default for an unset BrainPhase.
    /// </summary>
    Intent,
    Narrate,
    Genesis,
    StateKeeper,
    Chronicle,
    WorldPulse,
    Notes,
    Translate
}
