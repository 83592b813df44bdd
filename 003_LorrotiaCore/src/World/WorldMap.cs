namespace Lorrotia.Core.World;

/// <summary>The ground a map tile is made of.</summary>
public enum Terrain : byte
{
    DeepWater,
    ShallowWater,
    Sand,
    Grass,
    Dirt,
    Forest,
    Rock,
}
