/*
 * Stacks a page-title label over a caption label, 6 pixels apart, and lets the caption text change
 * later.
 */
using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>A page's title over a small-caps caption — the Codex chapter header.</summary>
[GlobalClass]
public partial class PageHeader : VBoxContainer
{
    private readonly Label _title;
    private readonly Label _caption;

    public PageHeader() : this("", "") { }

    public PageHeader(string title, string caption)
    {
        AddThemeConstantOverride("separation", 6);
        MouseFilter = MouseFilterEnum.Ignore;
        _title = Ui.Text(title, TextStyle.PageTitle);
        _caption = Ui.Text(caption, TextStyle.Caption);
        AddChild(_title);
        AddChild(_caption);
    }

    public string Caption
    {
        get => _caption.Text;
        // Only this setter toggles visibility, so an empty caption given to the constructor stays
        // visible until Caption is set.
        set { _caption.Text = value; _caption.Visible = value.Length > 0; }
    }
}
