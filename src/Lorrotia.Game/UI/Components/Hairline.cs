/*
 * Draws a one-pixel line along a chosen axis, either solid or fading to transparent at both ends.
 * The constructor fixes the minimum size and size flags that decide its length, and _Draw fills
 * whatever size the container grants.
 */
using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// One-pixel divider. Optionally fades out toward both ends, solid in the
/// middle. Length 0 = fill the parent along the divider's axis.
/// </summary>
[GlobalClass]
public partial class Hairline : Control
{
    public bool Vertical { get; set; }
    public bool FadeEnds { get; set; }

    private Color _color = Tokens.Line;
    public Color Color
    {
        get => _color;
        // Queues a redraw so a new colour shows without waiting for a resize.
        set { _color = value; QueueRedraw(); }
    }

    public Hairline() : this(false, null, 0, false) { }

    public Hairline(bool vertical, Color? color = null, int length = 0, bool fadeEnds = false)
    {
        Vertical = vertical;
        _color = color ?? Tokens.Line;
        FadeEnds = fadeEnds;

        MouseFilter = MouseFilterEnum.Ignore;
        // The cross-axis minimum is 1 pixel; a length of 0 leaves no minimum along the axis, so
        // the length comes entirely from the container.
        CustomMinimumSize = vertical
            ? new Vector2(1, length)
            : new Vector2(length, 1);

        // Length 0 expands to fill the parent, while a set length stays centred at that minimum.
        if (vertical)
            SizeFlagsVertical = length == 0 ? SizeFlags.ExpandFill : SizeFlags.ShrinkCenter;
        else
            SizeFlagsHorizontal = length == 0 ? SizeFlags.ExpandFill : SizeFlags.ShrinkCenter;
    }

    public override void _Draw()
    {
        float extent  = Vertical ? Size.Y : Size.X;
        if (!FadeEnds)
        {
            DrawRect(Vertical ? new Rect2(0, 0, 1, extent) : new Rect2(0, 0, extent, 1), _color);
            return;
        }
        // Same RGB with alpha 0, so the vertex-colour interpolation fades only opacity.
        var clear = _color with { A = 0f };
        // Two quads meet at the midpoint: with extent 200, 0–100 ramps clear to solid and 100–200
        // ramps back to clear.
        float mid = extent / 2f;
        if (Vertical)
        {
            DrawPolygon(
                new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(1,mid), new Vector2(0,mid) },
                new[] { clear, clear, _color, _color });
            DrawPolygon(
                new[] { new Vector2(0,mid), new Vector2(1,mid), new Vector2(1,extent), new Vector2(0,extent) },
                new[] { _color, _color, clear, clear });
        }
        else
        {
            DrawPolygon(
                new[] { new Vector2(0,0), new Vector2(mid,0), new Vector2(mid,1), new Vector2(0,1) },
                new[] { clear, _color, _color, clear });
            DrawPolygon(
                new[] { new Vector2(mid,0), new Vector2(extent,0), new Vector2(extent,1), new Vector2(mid,1) },
                new[] { _color, clear, clear, _color });
        }
    }
}
