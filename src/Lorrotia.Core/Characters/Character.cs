using Lorrotia.Core.Items;
using Lorrotia.Core.Localization;

namespace Lorrotia.Core.Characters;

/// <summary>The six rule-system attributes.</summary>
public enum Ability { Strength, Dexterity, Constitution, Intelligence, Wisdom, Charisma }

/// <summary>OSRIC-style derivation: every 2 points above/below 10, floored. 12–13 → +1, 8–9 → −1.</summary>
public static class Abilities
{
    /// <summary>
    /// Floor, not truncation, so odd scores below 10 round down. 9 → −0.5 → −1, whereas an int cast
    /// would give 0. 13 → 1.5 → 1.
    /// </summary>
    public static int Modifier(int score) => (int)Math.Floor((score - 10) / 2.0);

    /// <summary>Skill names, English spelling, and the ability each one reads.</summary>
    public static readonly IReadOnlyDictionary<string, Ability> Skills = new Dictionary<string, Ability>(StringComparer.OrdinalIgnoreCase)
    {
        ["Athletics"] = Ability.Strength,
        ["Acrobatics"] = Ability.Dexterity, ["Sleight of Hand"] = Ability.Dexterity, ["Stealth"] = Ability.Dexterity,
        ["Arcana"] = Ability.Intelligence, ["History"] = Ability.Intelligence, ["Investigation"] = Ability.Intelligence,
        ["Nature"] = Ability.Intelligence, ["Religion"] = Ability.Intelligence,
        ["Animal Handling"] = Ability.Wisdom, ["Insight"] = Ability.Wisdom, ["Medicine"] = Ability.Wisdom,
        ["Perception"] = Ability.Wisdom, ["Survival"] = Ability.Wisdom,
        ["Deception"] = Ability.Charisma, ["Intimidation"] = Ability.Charisma, ["Performance"] = Ability.Charisma,
        ["Persuasion"] = Ability.Charisma,
    };

    /// <summary>"力量" or "运动" → the exact English skill and the ability it reads. A bare ability name like "力量" maps to its ability with a null skill, and an English ability alone ("Strength") resolves the same with no skill attached.</summary>
    public static bool TryResolve(string name, out Ability ability, out string? skill)
    {
        skill = null;
        var trimmed = name.Trim();
        if (Skills.TryGetValue(trimmed, out ability))
        {
            // Returns the dictionary's own spelling, so "stealth" yields "Stealth".
            skill = Skills.Keys.First(k => k.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
            return true;
        }
        // A Chinese skill name counts only if its English form is one of the skills above.
        if (Loc.TryResolveChineseSkill(trimmed, out var englishSkill)
            && Skills.TryGetValue(englishSkill, out ability))
        {
            skill = englishSkill;
            return true;
        }
        // A bare ability resolves with skill left null.
        if (Loc.TryResolveChineseAbility(trimmed, out ability)) return true;
        foreach (var candidate in Enum.GetValues<Ability>())
        {
            var abilityName = candidate.ToString();
            // The prefix branch matches only exact three-letter abbreviations such as "str" or
            // "DEX". Skill names are tried first, so they take precedence.
            if (abilityName.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
                || (trimmed.Length >= 3 && abilityName[..3].Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
            {
                ability = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>2 at level 1, stepping up every 4 levels: 2/3/4/5/6 at levels 1/5/9/13/17.</summary>
    public static int ProficiencyBonus(int level) => 2 + (Math.Clamp(level, 1, 20) - 1) / 4;
}

public sealed class Character
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public string Ancestry { get; set; } = "";
    public string Background { get; set; } = "";
    public string Class { get; set; } = "";
    public int Level { get; set; } = 1;
    public string Description { get; set; } = "";

    public string Title { get; set; } = "";

    public Dictionary<Ability, int> Abilities { get; set; } = DefaultAbilities();

    public static Dictionary<Ability, int> DefaultAbilities() =>
        Enum.GetValues<Ability>().ToDictionary(a => a, _ => 10);

    /// <summary>
    /// A missing ability reads as 10, which gives modifier 0.
    /// </summary>
    public int AbilityScore(Ability ability) => Abilities.GetValueOrDefault(ability, 10);

    public List<string> Proficiencies { get; set; } = [];

    public Dictionary<VitalKind, Vital> Vitals { get; set; } = [];
    /// <summary>Active conditions, by name.</summary>
    public List<string> Conditions { get; set; } = [];
    /// <summary>
    /// Returns null when the character has no such vital, so callers use ?.
    /// </summary>
    public Vital Vital(VitalKind kind) => Vitals.GetValueOrDefault(kind);

    public Inventory Inventory { get; set; } = new();

    public string LocationId { get; set; } = "";
    /// <summary>What the character is currently after.</summary>
    public string Goal { get; set; } = "";

    public List<string> Traits { get; set; } = [];

    public List<string> Secrets { get; set; } = [];

    public List<string> Memories { get; set; } = [];

    /// <summary>One line that tells what this person is.</summary>
    public string Role { get; set; } = "";

    public List<string> Promises { get; set; } = [];

    /// <summary>Things the player has disclosed to this specific person.</summary>
    public List<string> KnownFacts { get; set; } = [];

    public int Disposition { get; set; }
    public int Trust { get; set; }
    /// <summary>The game minute (absolute) at which the player last saw this person.</summary>
    public long LastSeenMinute { get; set; }
    /// <summary>Where the player last saw this person.</summary>
    public string LastSeenLocationId { get; set; } = "";
}
