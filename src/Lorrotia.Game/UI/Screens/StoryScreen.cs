using Lorrotia.Brain.Turns;
using Lorrotia.Core.Story;
using Lorrotia.Core.Views;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;
using Lorrotia.Game.UI.Theme;
using Godot;

namespace Lorrotia.Game.UI.Screens;

/// The adventure itself. Everything is on one scrolling page: the chapter
/// book at the top, every line of the story below it and the composer at
/// the foot. The scene art is fixed at the top right behind the reading
/// column and never follows the text.
///
/// Lines come from <see cref="StoryView"/>. They are identified by their
/// sequence number and never redrawn: new lines arrive and fade in, and
/// lines that go away are removed while the reader's place is held. The
/// first draw, and any draw while near the end, goes to the end of the story.
public partial class StoryScreen : GameScreen
{
    readonly VBoxContainer _column;
    readonly VBoxContainer _book;
    readonly VBoxContainer _live;
    readonly Control _quill;
    readonly SceneArt _art = new();
    readonly SmoothScroll _scroll = new();
    readonly Dictionary<int, Row> _rows = [];
    int _chapters = -1;
    bool _drawn, _wasBusy;

    public StoryScreen()
    {
        _art.SetAnchorsPreset(LayoutPreset.TopRight);
        AddChild(_art);
        _book = Ui.Column(46);
        _book.Visible = false;
        _live = Ui.Column();
        _quill = Ui.Margin(new BusyQuill(), 4, 30);
        _quill.Visible = false;
        _column = Ui.Column(0, _book, _live, _quill, Ui.Space(36));
        _column.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        var center = Ui.Margin(_column, Tokens.PageGutter, Tokens.StoryTop);
        center.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _scroll.AddChild(center);
        _scroll.SetAnchorsPreset(LayoutPreset.FullRect);
        _scroll.VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever;
        // The scroll area stops 128 px above the foot, where the composer sits; the lower fade
        // ends on this same edge.
        _scroll.OffsetBottom = -128;
        AddChild(_scroll);
        // The fades are added after the scroll so they draw over the text. The composer is added
        // last so it draws over both.
        AddChild(Fade(top: true));
        AddChild(Fade(top: false));

        Composer = new Composer();
        Composer.SetAnchorsPreset(LayoutPreset.BottomWide);
        Composer.OffsetLeft = Tokens.ComposerMarginX;
        Composer.OffsetRight = -Tokens.ComposerMarginX;
        Composer.OffsetBottom = -Tokens.ComposerBottom;
        Composer.OffsetTop = -114;
        Composer.GrowVertical = GrowDirection.Begin;
        Composer.Submitted += OnSubmitted;
        AddChild(Composer);
        Resized += Layout;
        PlayerSettings.Changed += ApplySettings;
    }

    public Composer Composer { get; }

    /// <summary>
    /// PlayerSettings.Changed is static, so the handler is removed here; otherwise a screen that
    /// has left the tree would still be called.
    /// </summary>
    public override void _ExitTree() => PlayerSettings.Changed -= ApplySettings;

    /// While the story is busy the quill line shows and the composer is
    /// locked. The first draw adds no reveal and jumps to the end.
    public override void Render(GameView view)
    {
        var s = view.Story;
        Composer.Placeholder = Root.Pack.Manifest.Prompt;
        Composer.Busy = view.Busy;
        _quill.Visible = view.Busy;
        _art.SetPicture(s.Image, Root.ArtTexture(s.Image));

        // This is decided before drawing, because appended lines push the end down and
        // IsNearBottom would then read false. It also follows when a turn has just started (busy
        // went from false to true), so the quill line comes into view.
        var follow = !_drawn || _scroll.IsNearBottom || (view.Busy && !_wasBusy);
        DrawBook(s.Chapters);
        DrawLines(s.Lines, animate: _drawn);
        _wasBusy = view.Busy;

        // The first draw jumps without animation. The jump is deferred so the column already has
        // its laid-out height.
        if (!_drawn) CallDeferred(MethodName.JumpToEnd);
        else if (follow) _scroll.ScrollToBottom();
        _drawn = true;
    }

    /// <summary>
    /// Deferred to the end of the frame, after the screen has been shown.
    /// </summary>
    public override void OnShown() =>
        Callable.From(Composer.FocusInput).CallDeferred();

    /// The chapter book is drawn with the locale (its labels need a fresh
    /// draw) and the composer takes its placeholder again.
    public void ResetLocale()
    {
        // Everything is dropped. Resetting _chapters to -1 makes the next DrawBook rebuild the
        // book, and resetting _drawn makes the next Render draw with no reveal and jump to the
        // end.
        Ui.Clear(_book);
        Ui.Clear(_live);
        _rows.Clear();
        _chapters = -1;
        _drawn = false;
        Composer.RefreshLocale();
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!IsVisibleInTree() || Composer.InputHasFocus) return;
        // Only printable characters go to the composer: Unicode below 0x20 is a control key.
        // Combinations with Ctrl, Meta or Alt are left to shortcuts.
        if (e is InputEventKey { Pressed: true, Unicode: >= 0x20 } key && !key.CtrlPressed
            && !key.MetaPressed && !key.AltPressed)
        {
            Composer.Type(char.ConvertFromUtf32((int)key.Unicode));
            GetViewport().SetInputAsHandled();
        }
    }

    /// Every line that the turn itself produces arrives through the view's
    /// entries. What is typed here is a turn only.
    void OnSubmitted(string text)
    {
        // Stick before submitting, so the player's line and the reply that follows stay in view.
        _scroll.StickToBottom();
        Root.Submit(text, ActionSource.Typed);
    }

    void JumpToEnd() => _scroll.ScrollToBottom(animated: false);

    /// Chapters are drawn once per count: only chapters beyond the ones
    /// already drawn are added, followed again by the closing rule.
    void DrawBook(IReadOnlyList<ChapterView> chapters)
    {
        // Only the count is compared, so a chapter whose content changes while the count stays the
        // same is not redrawn. -1 means never drawn, so an empty list still builds the book once.
        if (chapters.Count == _chapters) return;
        var page = _chapters > 0 ? chapters.Skip(_chapters).ToList() : (IReadOnlyList<ChapterView>)chapters;
        if (_chapters <= 0)
        {
            Ui.Clear(_book);
            _book.AddChild(new PageBreak(UiStrings.TheStorySoFar));
        }
        else
        {
            // The last child is always the closing rule added below. It is taken off so the new
            // cards go above it.
            var rule = _book.GetChild(_book.GetChildCount() - 1);
            _book.RemoveChild(rule);
            rule.QueueFree();
        }
        foreach (var c in page)
        {
            var card = new ChapterCard(c);
            _book.AddChild(card);
            if (_drawn) Motion.FadeIn(card, 0.975f, 0);
        }
        // The closing rule has no label.
        _book.AddChild(Ui.Margin(new PageBreak(""), 0, 6, 0, 52));
        // With no chapters the book is built but hidden.
        _book.Visible = chapters.Count > 0;
        _chapters = chapters.Count;
    }

    /// Entries by Seq, never redrawn: a line the player has seen is not
    /// moved. Lines that leave go away first; when the reader is not near
    /// the end, the first visible remaining line is held in place while
    /// the content changes under it.
    void DrawLines(IReadOnlyList<StoryLine> lines, bool animate)
    {
        var removed = _rows.Keys.Where(seq => !lines.Any(l => l.Seq == seq)).Order().ToList();
        Control? anchor = null;
        var y = 0f;
        if (removed.Count > 0 && !_scroll.IsNearBottom)
        {
            // Captured only while leaving moves the content under the reader.
            anchor = _rows.Where(r => lines.Any(l => l.Seq == r.Key)).OrderBy(r => r.Key)
                .Select(r => r.Value.Node).FirstOrDefault(n => n.GlobalPosition.Y >= _scroll.GlobalPosition.Y);
            y = anchor?.GlobalPosition.Y ?? 0;
        }
        // Removal comes before adding, so the "first row" test and the gaps of new rows see only
        // the lines that remain.
        foreach (var seq in removed) { _live.RemoveChild(_rows[seq].Node); _rows[seq].Node.QueueFree(); _rows.Remove(seq); }

        EntryKind? previous = null;
        var revealed = 0;
        foreach (var line in lines)
        {

            // An existing row only has its text replaced; its kind, gap and place stay as first
            // drawn.
            if (_rows.TryGetValue(line.Seq, out var existing))
            {
                existing.SetText?.Invoke(line.Text);
            }
            else
            {
                // previous is the kind of the line before this one in the list, whether or not
                // that line is new.
                var row = Make(line, previous, _live.GetChildCount() == 0);
                _rows[line.Seq] = row;
                _live.AddChild(row.Node);
                // revealed counts only rows added in this draw, so the stagger restarts at 0 each
                // time.
                if (animate) Reveal(row.Node, revealed++);
            }
            previous = line.Kind;
        }

        // Not awaited: the correction happens a couple of frames later.
        if (anchor is not null) KeepInPlace(anchor, y);
    }

    /// A line's row, drawn by its kind: the prologue and the narration as
    /// paragraphs (the narration that answers the opening on its raised
    /// sheet), the player's line as an action line, dice and changes as
    /// margin notes shown per the setting, warnings and the story's own
    /// lines as captions. The first row has no gap above it.
    static Row Make(StoryLine line, EntryKind? previous, bool first)
    {
        Control content;
        Action<string> setText;
        if (line.Kind is EntryKind.Narration or EntryKind.Prologue)
        {
            var box = Ui.Column(Tokens.ParagraphGap);
            var variation = line.Kind == EntryKind.Prologue ? "Prologue" : "Prose";
            SetParagraphs(box, line.Text, variation);
            setText = text => SetParagraphs(box, text, variation);
            // Narration that directly follows a System line gets the raised sheet.
            content = line.Kind == EntryKind.Narration && previous == EntryKind.System ? WrapOpeningContinuation(box) : box;
        }
        else if (line.Kind == EntryKind.Player)
        {
            var action = new PlayerActionLine(line.Text);
            setText = text => action.Text = text;
            content = action;
        }
        else
        {
            var note = Ui.Text(line.Text, line.Kind switch
            {
                EntryKind.Warning => TextStyle.Caption,
                EntryKind.System => TextStyle.Meta,
                _ => TextStyle.MarginNote,
            });
            setText = text => note.Text = text;
            content = note;
        }

        var marginNote = line.Kind is EntryKind.Roll or EntryKind.Change;
        // Top gap: 0 for the first row, 8 for margin notes, ParagraphGap for everything else.
        var node = Ui.Margin(content, 0, first ? 0 : marginNote ? 8 : Tokens.ParagraphGap, 0, 0);
        // ApplySettings updates this visibility later, when the setting changes.
        if (marginNote) node.Visible = PlayerSettings.Current.ShowMarginNotes;
        return new Row(node, line.Kind, setText);
    }

    static PanelContainer WrapOpeningContinuation(Control child)
    {
        // Opening continuation: a raised sheet in the reading column,
        // styled by its theme variation.
        var panel = new PanelContainer
        {
            ThemeTypeVariation = "OpeningContinuation",
            MouseFilter = MouseFilterEnum.Pass,
        };
        panel.AddChild(child);
        return panel;
    }

    static void SetParagraphs(VBoxContainer box, string text, string variation = "Prose")
    {
        // \r is removed so CRLF text splits too: "A\r\n\r\nB" gives ["A", "B"]. Blank pieces are
        // dropped, so whitespace-only text gives no paragraphs and the box is emptied.
        var parts = text.Replace("\r", "")
            .Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With the same paragraph count, the labels are updated in place and nothing is rebuilt or
        // faded again.
        if (box.GetChildCount() == parts.Length)
        {
            for (var i = 0; i < parts.Length; i++)
                ((RichTextLabel)box.GetChild(i)).Text = parts[i];
            return;
        }

        Ui.Clear(box);
        foreach (var p in parts) box.AddChild(Ui.Prose(p, variation));
    }

    /// A new line arrives by fading in, staggered by its place among the
    /// lines revealed together. A line made of several paragraphs fades
    /// them in one after another instead.
    static void Reveal(Control row, int index)
    {
        var delay = index * Tokens.Stagger;
        var first = row.GetChild(0);
        // The content is the row's first child, either directly or inside the opening sheet.
        var content = first as VBoxContainer
            ?? (first is PanelContainer panel && panel.GetChildCount() > 0 ? panel.GetChild(0) as VBoxContainer : null);
        if (content is not null && content.GetChildCount() > 1)
        {
            // The row stays visible and its pieces fade in one by one.
            row.Modulate = Colors.White;
            var step = 0;
            foreach (var part in content.GetChildren().OfType<CanvasItem>())
                Motion.FadeIn(part, Tokens.Reveal, delay + 0.308f * step++);
            return;
        }

        Motion.FadeIn(row, Tokens.Reveal, delay);
    }

    /// The anchored line keeps its position on screen once the layout has
    /// settled after lines above it were removed.
    async Task KeepInPlace(Control anchor, float before)
    {
        // Two frames are waited so the containers have re-sorted after the removal before the
        // anchor is measured.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // A later draw may have freed the anchor in the meantime.
        if (!GodotObject.IsInstanceValid(anchor)) return;
        // The scroll shifts by however far the anchor moved. If it rose from Y 400 to 250, the
        // scroll moves 150 back up.
        _scroll.ScrollVertical += Mathf.RoundToInt(anchor.GlobalPosition.Y - before);
    }

    void Layout()
    {
        // The reading measure: narrower than a wide window so a line stays
        // readable; the scene art takes part of the width at the right.
        const int measure = 1075, band = 720;
        var width = Size.X;
        // At a width of 1600: min(1072, 1075) − 92 = 980, then clamped to 520..ColumnMax. At 1100:
        // 737 − 92 = 645.
        var column = Math.Clamp(Math.Min(width * 0.67f, measure) - 92, 520, Tokens.ColumnMax);
        _column.CustomMinimumSize = new Vector2(column, 0);
        // The art takes 41% of the width, capped at 720 (656 at a width of 1600). Its height is
        // the screen height less 140, and never below 300.
        var art = Math.Min(width * 0.41f, band);
        var height = Math.Max(300, Size.Y - 140);
        _art.OffsetLeft = -art;
        _art.OffsetRight = 0;
        _art.OffsetTop = 0;
        _art.OffsetBottom = height;
    }

    void ApplySettings()
    {
        // Live: the setting takes effect without waiting for the next draw.
        foreach (var row in _rows.Values.Where(r => r.Kind is EntryKind.Roll or EntryKind.Change))
            row.Node.Visible = PlayerSettings.Current.ShowMarginNotes;
    }

    Control Fade(bool top)
    {
        var g = new Gradient();
        // The top fade runs from opaque at the top edge to clear. The bottom fade runs from clear
        // to opaque deep canvas.
        g.SetColor(0, top ? Tokens.CanvasTop : Tokens.CanvasDeep with { A = 0 });
        g.SetColor(1, top ? Tokens.CanvasTop with { A = 0 } : Tokens.CanvasDeep);
        var rect = new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Gradient = g,
                FillFrom = Vector2.Zero,
                FillTo = new Vector2(0, 1),
                Width = 4,
                Height = 64,
            },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        if (top)
        {
            rect.SetAnchorsPreset(LayoutPreset.TopWide);
            rect.OffsetBottom = 34;
        }
        else
        {
            rect.SetAnchorsPreset(LayoutPreset.BottomWide);
            rect.OffsetTop = -168;
            // A 40 px band that ends exactly where the scroll area ends (-128).
            rect.OffsetBottom = -128;
        }
        return rect;
    }

    /// Everything a line owns, kept so an unchanged line is not redrawn.
    sealed record Row(Control Node, EntryKind Kind, Action<string>? SetText);
}
