using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// Square icon looked up by name. Scales to its size while keeping the
/// aspect ratio, centred. Tinted with the requested colour (default gold)
/// at the given alpha.
/// </summary>
[GlobalClass]
public partial class Icon : TextureRect
{
    public Icon() : this("spark", 32) { }

    public Icon(string name, int size = 32, Color? tint = null, float alpha = 1f)
    {
        Texture = Icons.Get(name);
        // IgnoreSize stops the texture's native size from setting the minimum, so the size
        // argument governs.
        ExpandMode = ExpandModeEnum.IgnoreSize;
        StretchMode = StretchModeEnum.KeepAspectCentered;
        CustomMinimumSize = new Vector2(size, size);
        MouseFilter = MouseFilterEnum.Ignore;
        var c = tint ?? Tokens.Gold;
        // The alpha argument replaces any alpha already in the tint.
        c.A = alpha;
        Modulate = c;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    /// <summary>Swap the icon at runtime.</summary>
    public void SetIcon(string name)
    {
        // Size, tint and alpha stay as they were.
        Texture = Icons.Get(name);
    }
}
