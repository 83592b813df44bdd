namespace Lorrotia.Core.Rules;

/// <summary>
/// Whether a check is rolled plainly, with advantage, or with disadvantage.
/// </summary>
public enum Edge { None, Advantage, Disadvantage }

/// <summary>Where randomness comes from.</summary>
public interface IRandom
{
    int Between(int min, int max);
}
