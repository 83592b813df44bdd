using Lorrotia.Core.Views;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Theme;
using Godot;

namespace Lorrotia.Game.UI.Shell;

/// <summary>
/// The shared frame of every reading screen: a scroll area holding one column that is
/// capped in width, with a title header above it.
/// </summary>
public abstract partial class PageScreen : GameScreen
{
    protected SmoothScroll Scroll { get; }
    protected VBoxContainer Body   { get; }
    private    VBoxContainer PageColumn { get; }

    /// <summary>A row between the title and the body; shown once it gets a child.</summary>
    protected VBoxContainer TopBar { get; }
    
    protected PageScreen() {
        Scroll = new SmoothScroll();
        Scroll.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(Scroll);

        Body = Ui.Column();
        Body.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        TopBar = Ui.Column(28);
        TopBar.Visible = false;
        // Shown once any child enters, and never hidden again when children leave.
        TopBar.ChildEnteredTree += _ => TopBar.Visible = true;

        var page = Ui.Column(38);
        page.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        page.AddChild(TopBar);
        page.AddChild(Body);
        PageColumn = page;
        var column = Ui.Margin(page, Tokens.PageGutter, 56, Tokens.PageGutter, 84);
        column.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Scroll.AddChild(column);

        Resized += FitWidth;
    }

    private PageHeader? _header;

    public override void _Ready() {
        _header = new PageHeader(Entry.Title, Entry.Caption);
        PageColumn.AddChild(_header);
        // The header goes to index 0, above TopBar and Body.
        PageColumn.MoveChild(_header, 0);
        FitWidth();
    }


    /// <summary>Updates the title strip caption. No-op before _Ready.</summary>
    protected void SetCaption(string caption) {
        if (_header is not null) _header.Caption = caption;
    }

    public sealed override void Render(GameView view) {
        LastView = view;
        // Every Render empties Body, so Fill must rebuild everything it shows.
        Ui.Clear(Body);
        Fill(view);
    }

    protected GameView? LastView { get; private set; }

    /// <summary>Re-paints the last view, for screens whose Fill reads live UI state.</summary>
    protected void Refresh() {
        if (LastView is not null) Render(LastView);
    }

    protected abstract void Fill(GameView view);

    /// <summary>A section header with breathing room above it.</summary>
    protected void Section(string title, int topGap = 34) {
        Body.AddChild(Ui.Space(topGap));
        Body.AddChild(Ui.Text(title, TextStyle.SectionTitle, wrap: true));
        Body.AddChild(Ui.Space(10));
    }

    private void FitWidth() {
        // At a width of 1400: min(PageMax, 1216). Narrow windows are floored at 0 instead of going
        // negative.
        var width = Mathf.Min(Tokens.PageMax, Size.X - 184f);
        PageColumn.CustomMinimumSize = new Vector2(Mathf.Max(0, width), 0);
        PageColumn.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
    }
}
