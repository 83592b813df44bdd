/*
 * Builds a divider from two dim-gold hairlines around a 16-pixel spark icon, centred in a row with
 * 16-pixel gaps, and adds a centred caption label under it only when the caption is non-empty.
 */
using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// A manuscript page divider: hairline — ✦ — hairline, with an optional small-caps caption under it.
/// </summary>
[GlobalClass]
public partial class PageBreak : VBoxContainer
{
    /// <summary>
    /// An empty caption yields the bare rule with no label.
    /// </summary>
    public PageBreak() : this("") { }

    public PageBreak(string caption)
    {
        AddThemeConstantOverride("separation", 10);
        // The divider ignores the mouse, so pointer input goes past it.
        MouseFilter = MouseFilterEnum.Ignore;
        var rule = Ui.Row(16, new Hairline(false, Tokens.GoldDim, 0, true), new Icon("spark", 16, Tokens.GoldDim, 1f), new Hairline(false, Tokens.GoldDim, 0, true));
        rule.Alignment = BoxContainer.AlignmentMode.Center;
        AddChild(rule);
        if (caption.Length > 0)
        {
            var label = Ui.Text(caption, TextStyle.Meta);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            AddChild(label);
        }
    }
}
