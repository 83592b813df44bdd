using Lorrotia.Core.Characters;
using Lorrotia.Core.Localization;

namespace Lorrotia.Core.Rules;

public sealed record CheckRequest
{
    public required string Skill { get; init; }
    public required int Dc { get; init; }
    public string Reason { get; init; } = "";
    public Edge Edge { get; init; } = Edge.None;
    /// <summary>Which character rolls; empty means the party's default roller.</summary>
    public string Character { get; init; } = "";
}

public sealed record CheckResult(
    CheckRequest Request,
    string RolledBy,
    Ability Ability,
    int Natural,
    int Modifier,
    int Total,
    bool Success)
{
    public bool CriticalSuccess => Natural == 20;
    public bool CriticalFailure => Natural == 1;

    /// <summary>The line handed to the model — deterministic, so replays type the same way.</summary>
    public string Summary => Loc.CheckSummary(
        Request.Skill, Natural, Modifier, Total, Request.Dc,
        CriticalSuccess, CriticalFailure, Success);
}

public static class CheckResolver
{
    public static CheckResult Resolve(Character roller, CheckRequest request, IRandom random)
    {
        if (!Abilities.TryResolve(request.Skill, out var ability, out var skill))
            ability = Ability.Wisdom; // unknown skill → a plain wisdom check

        int modifier = Abilities.Modifier(roller.AbilityScore(ability));
        // Proficiency attaches to the skill, not the ability — so a proficient skill
        // puts its proficiency bonus on the level-scaled die, and a non-proficient one doesn't.
        // skill is REQUIRED: a bare ability fallback earns the unskilled die, the honest reading.
        if ((skill is not null && roller.Proficiencies.Contains(skill, StringComparer.OrdinalIgnoreCase)) ||
            (skill is not null &&
             Loc.SkillNameZh(skill) is { } zh &&
             roller.Proficiencies.Contains(zh, StringComparer.OrdinalIgnoreCase)))
            modifier += Abilities.ProficiencyBonus(roller.Level);

        var natural = random.Between(1, 20);
        // Advantage and disadvantage roll one extra die and keep the higher or lower; with
        // advantage, rolls of 7 and 15 keep 15.
        var chosen = request.Edge switch
        {
            Edge.Advantage => Math.Max(natural, random.Between(1, 20)),
            Edge.Disadvantage => Math.Min(natural, random.Between(1, 20)),
            _ => natural,
        };

        // Example: a kept 12 plus modifier 5 gives 17, which meets a Dc of 15.
        var total = chosen + modifier;
        // Crits read the kept die, so advantage rolling 1 then 20 still succeeds against any Dc.
        var success = chosen switch
        {
            20 => true,              // natural 20 always succeeds
            1 => false,              // natural 1 always fails
            _ => total >= request.Dc,
        };

        // Natural is stored as the kept die, not the first roll, so the crit flags follow
        // advantage or disadvantage.
        return new CheckResult(request, roller.Id, ability, chosen, modifier, total, success);
    }
}
