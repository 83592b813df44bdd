using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// Placeholder for tabs that have nothing to show: a dim gold icon
/// (a feather by default) above one centred caption line.
/// </summary>
[GlobalClass]
public partial class EmptyState : VBoxContainer
{
    /// <summary>
    /// Godot needs a parameterless constructor to create the node itself, so this one supplies the
    /// default feather icon and an empty caption.
    /// </summary>
    public EmptyState() : this("feather", "") { }

    public EmptyState(string icon, string line)
    {
        AddThemeConstantOverride("separation", 16);
        Alignment = AlignmentMode.Center;
        // Ignore keeps the placeholder itself from catching mouse events aimed at controls beneath
        // it.
        MouseFilter = MouseFilterEnum.Ignore;

        AddChild(Ui.Space(30), false);
        AddChild(new Icon(icon, 44, Tokens.GoldDim, alpha: 0.8f)
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        });
        var text = Ui.Text(line, TextStyle.Caption, true);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(text);
    }
}
