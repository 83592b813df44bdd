/*
 * Stores a rectangular terrain grid as one flat row-major array and reads or writes cells by (x,
 * y), throwing for any coordinate outside Width and Height.
 */
namespace Lorrotia.Core.World;

/// <summary>What a map cell is made of.</summary>
public enum Terrain
{
    Void,
    Open,
    Road,
    Coast,
    Stone,
    Swamp,
    Snow,
    Water,
    Gravel,
    Lava,
    Wall,
    Cliff,
    Abyss,
    DeepWater,
    ShallowWater,
    Sand,
    Grass,
    Dirt,
    Forest,
    Rock,
}

/// <summary>The map the world stands on: a grid of terrain cells.</summary>
public sealed class WorldMap
{
    public int Width { get; set; }
    public int Height { get; set; }
    public Terrain[] Tiles { get; set; } = Array.Empty<Terrain>();

    /// <summary>
    /// Makes Width * Height copies of fill, so a 3x2 map gets six cells; the indexer relies on
    /// Tiles keeping that length.
    /// </summary>
    public static WorldMap Filled(int width, int height, Terrain fill) => new()
    {
        Width = width,
        Height = height,
        Tiles = Enumerable.Repeat(fill, width * height).ToArray(),
    };

    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    public Terrain this[int x, int y]
    {
        get => Tiles[Index(x, y)];
        set => Tiles[Index(x, y)] = value;
    }

    private int Index(int x, int y)
    {
        if (!InBounds(x, y))
        {
            throw new ArgumentOutOfRangeException(null, $"({x},{y}) is off the map.");
        }

        // Rows are laid end to end, so on a map 5 wide, cell (2,3) sits at 3 * 5 + 2 = 17.
        return y * Width + x;
    }
}
