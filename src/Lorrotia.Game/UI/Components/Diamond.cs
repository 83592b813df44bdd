/*
 * Draws a filled diamond centered in its control, and the Color setter queues a redraw so a change
 * shows at once.
 */
using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>The rotated-square marker.</summary>
[GlobalClass]
public partial class Diamond : Control
{
    public Diamond() : this(6) { }   // godot bindings only

    private Color _color = Tokens.GoldBright;

    public Diamond(int size, Color? color = null)
    {
        _color = color ?? Tokens.GoldBright;
        CustomMinimumSize = new Vector2(size, size);
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
    }

    public Color Color
    {
        get => _color;
        set { _color = value; QueueRedraw(); }
    }

    public override void _Draw()
    {
        var c = Size / 2;
        // Using the smaller side keeps the diamond inside a non-square size. For example, 6x10
        // gives center (3,5) and r 3, so the points are (3,2), (6,5), (3,8) and (0,5).
        var r = Mathf.Min(Size.X, Size.Y) / 2;
        DrawColoredPolygon(new[] { c + new Vector2(0, -r), c + new Vector2(r, 0), c + new Vector2(0, r), c + new Vector2(-r, 0) }, _color);
    }
}
