using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// A Setup-screen setting: a label, an optional help line, and its control — separated from its
/// neighbours by a hairline.
/// </summary>
[GlobalClass]
public partial class OptionRow : PanelContainer
{
    public OptionRow() : this("", "", new Control()) { }

    public OptionRow(string label, string help, Control control)
    {
        var box = new StyleBoxFlat { BgColor = Colors.Transparent, BorderColor = Tokens.Line, BorderWidthTop = 1 };
        box.ContentMarginTop = 18; box.ContentMarginBottom = 18;
        AddThemeStyleboxOverride("panel", box);
        var text = Ui.Column(4, Ui.Text(label, TextStyle.EntryTitle));
        // An empty help string adds no help line, leaving the label alone.
        if (help.Length > 0) text.AddChild(Ui.Text(help, TextStyle.Meta));
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // ShrinkCenter keeps the control at its own height, centred against the label and help
        // lines.
        control.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        AddChild(Ui.Row(30, text, control));
    }
}
