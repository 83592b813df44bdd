namespace Lorrotia.Core.Characters;

/// <summary>The six ability scores.</summary>
public enum Ability { Strength, Dexterity, Constitution, Intelligence, Wisdom, Charisma }
