using System;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

/// <summary>Things characters remember — each other, and what the player did to them.</summary>
public sealed record Remember : WorldChange
{
    /// <summary>Recent memories kept per character; older ones fade.</summary>
    public const int MaxMemories = 30;

    public required string Character { get; init; }
    public required string Memory { get; init; }

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        if (!Lookup.Character(world, Character, out var target, out var miss)) return miss;
        if (string.IsNullOrWhiteSpace(Memory)) return ChangeOutcome.Rejected("Empty memory.");

        target.Memories.Add(Memory.Trim());
        // This drops one memory per add, the one at index 0. So the cap of 30 holds only while
        // nothing else grows the list past it.
        if (target.Memories.Count > MaxMemories) target.Memories.RemoveAt(0);
        return ChangeOutcome.Hidden(target.Name + " remembers: " + Memory);
    }
}

/// <summary>How much a character warms to the player. Clamped to −100..100. Hidden —
/// the player should feel it, not read it.</summary>
public sealed record AdjustDisposition : WorldChange
{
    public required string Character { get; init; }
    public required int Delta { get; init; }

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        if (!Lookup.Character(world, Character, out var target, out var miss)) return miss;
        // The clamp applies to the sum, so 90 + 25 gives 100 and 50 − 300 gives −100.
        target.Disposition = Math.Clamp(target.Disposition + Delta, -100, 100);
        return ChangeOutcome.Hidden($"{target.Name} now feels {target.Disposition} toward you.");
    }
}

/// <summary>A fact about the world that persists beyond the current scene — opaque to the
/// engine, rendered in the prompt. Empty value forgets the fact.</summary>
public sealed record SetFact : WorldChange
{
    public required string Key { get; init; }
    public string Value { get; init; } = "";

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        if (string.IsNullOrWhiteSpace(Key)) return ChangeOutcome.Rejected("Fact needs a key.");

        // Whitespace-only counts as empty. Forgetting a key that is not stored changes nothing but
        // still reports success.
        if (string.IsNullOrWhiteSpace(Value))
        {
            // Keys are trimmed on both paths, so " gate" and "gate" name the same fact.
            world.Facts.Remove(Key.Trim());
            return ChangeOutcome.Hidden("Forgot fact '" + Key + "'.");
        }

        world.Facts[Key.Trim()] = Value.Trim();
        return ChangeOutcome.Hidden("Fact '" + Key + "' = " + Value);
    }
}
