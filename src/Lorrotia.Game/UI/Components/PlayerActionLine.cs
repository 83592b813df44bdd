using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// The line under a choosable (a "key phrase" of the page's speech): a faint gold left rule and the
/// action itself — the handle you click to choose what your explorer does.
/// </summary>
[GlobalClass]
public partial class PlayerActionLine : PanelContainer
{
    private readonly Label _text;

    public PlayerActionLine() : this("") { }

    public PlayerActionLine(string text)
    {
        // Pass rather than Stop, so mouse events on this line still carry on to its parent.
        MouseFilter = MouseFilterEnum.Pass;
        var box = new StyleBoxFlat { BgColor = Colors.Transparent, BorderColor = Tokens.GoldDim, BorderWidthLeft = 1 };
        box.ContentMarginLeft = 26; box.ContentMarginTop = 6; box.ContentMarginBottom = 7;
        AddThemeStyleboxOverride("panel", box);
        _text = Ui.Text(text, TextStyle.Action);
        // ShrinkBegin keeps the gem level with the first line when the action text runs onto
        // several lines.
        var gem = new Icon("spark", 24, Tokens.Gold, 0.87f) { SizeFlagsVertical = SizeFlags.ShrinkBegin };
        AddChild(Ui.Row(22, Ui.Margin(gem, 0, 6, 0, 0), _text));
    }

    public string Text { get => _text.Text; set => _text.Text = value; }
}
