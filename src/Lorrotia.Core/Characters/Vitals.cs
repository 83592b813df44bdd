namespace Lorrotia.Core.Characters;

/// <summary>Health, stamina, food, and water.</summary>
public enum VitalKind { Health, Stamina, Food, Water }
