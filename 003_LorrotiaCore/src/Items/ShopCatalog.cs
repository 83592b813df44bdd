namespace Lorrotia.Core.Items;

/// <summary>Classifies an item.</summary>
public enum ItemKind { Misc, Gear, Consumable, Material, Key, Document, Treasure }
