namespace Lorrotia.Core.Rules;

/// <summary>
/// Whether a check is rolled plainly, with advantage, or with disadvantage.
/// </summary>
public enum Edge { None, Advantage, Disadvantage }

/// <summary>Injectable so the reference tests and seeded play sessions are deterministic.</summary>
public interface IRandom
{
    int Between(int min, int max);
}

/// <summary>Seedable randomness: a fixed seed makes every die reproducible.</summary>
public sealed class SeededRandom : IRandom
{
    private readonly Random _random;
    public SeededRandom(int seed) => _random = new Random(seed);
    /// <summary>
    /// Random.Next excludes its upper bound, so adding one makes max reachable: Between(1, 6) rolls
    /// 1 through 6.
    /// </summary>
    public int Between(int min, int max) => _random.Next(min, max + 1);
}
