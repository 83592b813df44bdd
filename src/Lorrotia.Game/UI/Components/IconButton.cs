using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// Borderless icon-only button for the far rail: icon + optional hover label, with a restrained
/// gold "active" plinth and a gold pip for "marked". Focusable, with a focus ring and tooltip.
/// </summary>
[GlobalClass]
public partial class IconButton : Button
{
    private readonly Icon _icon;
    private Tween? _tween;
    private bool _active;
    private bool _hovered;
    private bool _marked;

    /// <summary>
    /// This constructor exists only so Godot can create the node.
    /// </summary>
    public IconButton() : this("spark", "") { }

    public IconButton(string icon, string label, int iconSize = Tokens.NavIconSize)
    {
        TooltipText = label;
        Flat = true;
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // The minimum size adds 22 × 16 px of padding around the icon; a 24 px icon gives a 46 ×
        // 40 button.
        CustomMinimumSize = new Vector2(iconSize + 22, iconSize + 16);
        // Empty styleboxes remove the button's chrome in every state, leaving only the icon and
        // the drawn marks. Focus keeps a visible ring.
        foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        AddThemeStyleboxOverride("focus", ThemeFactory.FocusRing(10));

        _icon = new Icon(icon, iconSize, Tokens.Gold, Tokens.IconRest);
        AddChild(Ui.Centered(_icon));

        // Hover is tracked by hand because Refresh combines hover, focus and the active state into
        // one target alpha.
        MouseEntered += () => { _hovered = true; Refresh(); };
        MouseExited += () => { _hovered = false; Refresh(); };
        FocusEntered += Refresh;
        FocusExited += Refresh;
    }

    /// <summary>The currently open screen — a small gold plinth glows beneath the icon.</summary>
    public bool Active
    {
        get => _active;
        set
        {
            // The redraw is needed because the plinth is drawn in _Draw, not made of child nodes.
            if (_active == value) return;
            _active = value;
            Refresh();
            QueueRedraw();
        }
    }

    /// <summary>Something here needs attention (a pending page) — a gold pip beside the icon.</summary>
    public bool Marked
    {
        get => _marked;
        // Unlike Active, this redraws even when the value has not changed.
        set { _marked = value; QueueRedraw(); }
    }

    /// <summary>The icon brightens while hovered, focused or active, and rests dimmer otherwise.</summary>
    private void Refresh() =>
        Motion.To(_icon, ref _tween, "modulate:a", _hovered || _active || HasFocus() ? Tokens.IconHover : Tokens.IconRest);

    public override void _Draw()
    {
        // The pip is hidden while active, because the plinth already marks that button.
        if (Marked && !_active)
        {
            // Despite the name, this point is the icon's top-right corner: half its width right of
            // centre and half its height above.
            var iconCenter = new Vector2(Size.X / 2 + _icon.CustomMinimumSize.X / 2,
                                          Size.Y / 2 - _icon.CustomMinimumSize.Y / 2);
            DrawCircle(iconCenter, 3, Tokens.GoldBright);
        }
        // The plinth is drawn only for the active button.
        if (!_active) return;
        // y sits 1 px above the bottom edge, so the 1 px rule from y to y+1 stays inside the
        // button. x0 and x1 keep 6 px clear of each side.
        float y = Size.Y - 1, x0 = 6, x1 = Size.X - 6, mid = Size.X / 2;
        Color gold = Tokens.GoldGlow, clear = gold with { A = 0 };
        // These two quads form a soft glow 7 px tall. It is strongest (alpha 0.10) at the bottom
        // centre and fades to clear upward and toward both ends.
        DrawPolygon(new[] { new Vector2(x0, y - 6), new Vector2(mid, y - 6), new Vector2(mid, y + 1), new Vector2(x0, y + 1) },
            new[] { clear, clear, gold with { A = 0.10f }, clear });
        DrawPolygon(new[] { new Vector2(mid, y - 6), new Vector2(x1, y - 6), new Vector2(x1, y + 1), new Vector2(mid, y + 1) },
            new[] { clear, clear, clear, gold with { A = 0.10f } });
        // The 1 px rule is fully gold at the middle and fades to clear at x0 and x1.
        DrawPolygon(new[] { new Vector2(x0, y), new Vector2(mid, y), new Vector2(mid, y + 1), new Vector2(x0, y + 1) },
            new[] { clear, gold, gold, clear });
        DrawPolygon(new[] { new Vector2(mid, y), new Vector2(x1, y), new Vector2(x1, y + 1), new Vector2(mid, y + 1) },
            new[] { gold, clear, clear, gold });
        // A small gold diamond mark at the centre bottom.
        var p = new Vector2(mid, y);
        DrawColoredPolygon(new[] { p + new Vector2(0, -3.5f), p + new Vector2(3.5f, 0), p + new Vector2(0, 3.5f), p + new Vector2(-3.5f, 0) },
            Tokens.GoldBright);
    }
}
