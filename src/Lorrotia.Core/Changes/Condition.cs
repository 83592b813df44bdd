/*
 * Two world changes add and remove condition strings on a character. Each first resolves the
 * character through Lookup.Character and returns its failure outcome as is. Matching is on trimmed
 * text and ignores case.
 */
using System;
using System.Linq;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

/// <summary>Give a character a condition (a tag the DM and engine both read).</summary>
public sealed record AddCondition : WorldChange
{
    public string Character { get; init; } = "";
    public required string Condition { get; init; }

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        if (!Lookup.Character(world, Character, out var target, out var miss)) return miss;
        var condition = Condition.Trim();
        // A duplicate leaves the list unchanged and gives a hidden outcome. For example,
        // "poisoned" when "Poisoned" is already present. The message echoes the untrimmed input.
        if (target.Conditions.Contains(condition, StringComparer.OrdinalIgnoreCase))
            return ChangeOutcome.Hidden(target.Name + " is already " + Condition + ".");
        target.Conditions.Add(condition);
        return ChangeOutcome.Shown(Localization.Loc.ConditionAdded(world, target, condition));
    }
}

/// <summary>Something a character has stopped being — concentration ended, the spell ran out.</summary>
public sealed record RemoveCondition : WorldChange
{
    public string Character { get; init; } = "";
    public required string Condition { get; init; }

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        if (!Lookup.Character(world, Character, out var target, out var miss)) return miss;
        var trimmed = Condition.Trim();
        // RemoveAll drops every case-insensitive match, so entries that differ only by case all go
        // at once. A count of zero rejects the change.
        var count = target.Conditions.RemoveAll(c => c.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        return count == 0
            ? ChangeOutcome.Rejected(target.Name + " is not " + Condition + ".")
            : ChangeOutcome.Shown(Localization.Loc.ConditionRemoved(world, target, trimmed));
    }
}
