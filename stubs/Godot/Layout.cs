// Stands in for the Godot engine's C# API (GodotSharp 4.4): layout, as the engine sorts the controls before a frame is
// drawn: minimum sizes (text measured with the stand-in's font, wrapped at the width it had), anchors and offsets,
// boxes, margins, panels, centring, flow and scrolling.
namespace Godot;

public partial class Control
{
    private static readonly Dictionary<Control, Vector2> Minimums = new(); // one layout pass's minimum sizes

    /// <summary>Lays out every visible control under the window, from the window's size down.</summary>
    internal static void LayOut(Window root)
    {
        Minimums.Clear();
        foreach (var child in root.GetChildren().OfType<Control>().Where(c => c.Visible))
            child.Place(Vector2.Zero, child.Anchored(new Vector2(root.Size.X, root.Size.Y)));
    }

    /// <summary>The size the control cannot go below: its content's, or CustomMinimumSize where larger.</summary>
    internal Vector2 Minimum()
    {
        if (Minimums.TryGetValue(this, out var known)) return known;
        var own = ContentMinimum();
        return Minimums[this] = new Vector2(Math.Max(own.X, CustomMinimumSize.X), Math.Max(own.Y, CustomMinimumSize.Y));
    }

    internal virtual Vector2 ContentMinimum() => Vector2.Zero;

    /// <summary>Puts the control at a rect of its parent (whose global position is origin), then sorts its children.</summary>
    internal void Place(Vector2 origin, Rect2 rect)
    {
        GlobalPosition = origin + rect.Position;
        Size = rect.Size;
        Sort();
    }

    /// <summary>A plain control's children keep to their anchors and offsets.</summary>
    internal virtual void Sort()
    {
        foreach (var child in Shown()) child.Place(GlobalPosition, child.Anchored(Size));
    }

    internal List<Control> Shown() => GetChildren().OfType<Control>().Where(c => c.Visible).ToList();

    /// <summary>The rect the anchors and offsets give in a parent of this size, grown to the minimum size by the grow directions.</summary>
    internal Rect2 Anchored(Vector2 parent)
    {
        var (left, top, right, bottom) = Preset switch
        {
            LayoutPreset.TopRight => (1f, 0f, 1f, 0f), LayoutPreset.BottomLeft => (0f, 1f, 0f, 1f), LayoutPreset.BottomRight => (1f, 1f, 1f, 1f),
            LayoutPreset.CenterLeft => (0f, .5f, 0f, .5f), LayoutPreset.CenterTop => (.5f, 0f, .5f, 0f), LayoutPreset.CenterRight => (1f, .5f, 1f, .5f),
            LayoutPreset.CenterBottom => (.5f, 1f, .5f, 1f), LayoutPreset.Center => (.5f, .5f, .5f, .5f), LayoutPreset.LeftWide => (0f, 0f, 0f, 1f),
            LayoutPreset.TopWide => (0f, 0f, 1f, 0f), LayoutPreset.RightWide => (1f, 0f, 1f, 1f), LayoutPreset.BottomWide => (0f, 1f, 1f, 1f),
            LayoutPreset.VcenterWide => (0f, .5f, 1f, .5f), LayoutPreset.HcenterWide => (.5f, 0f, .5f, 1f), LayoutPreset.FullRect => (0f, 0f, 1f, 1f),
            _ => (0f, 0f, 0f, 0f),
        };
        var min = Minimum();
        var (x, width) = Grow(left * parent.X + OffsetLeft, right * parent.X + OffsetRight, min.X, GrowHorizontal);
        var (y, height) = Grow(top * parent.Y + OffsetTop, bottom * parent.Y + OffsetBottom, min.Y, GrowVertical);
        return new Rect2(new Vector2(x, y), new Vector2(width, height));
    }

    private static (float, float) Grow(float from, float to, float min, GrowDirection grow) =>
        to - from >= min ? (from, to - from)
        : grow == GrowDirection.Begin ? (to - min, min)
        : grow == GrowDirection.Both ? ((from + to - min) / 2, min)
        : (from, min);

    /// <summary>Where a child goes in a slot of a container along one axis, by its size flags.</summary>
    internal static (float, float) Fit(float at, float room, float min, SizeFlags flags) =>
        flags.HasFlag(SizeFlags.Fill) ? (at, Math.Max(room, min))
        : flags.HasFlag(SizeFlags.ShrinkCenter) ? (at + (room - min) / 2, min)
        : flags.HasFlag(SizeFlags.ShrinkEnd) ? (at + room - min, min)
        : (at, min);

    /// <summary>A child fitted in a rect by its flags both ways.</summary>
    internal void FitIn(Control child, float x, float y, float width, float height)
    {
        var min = child.Minimum();
        var (left, w) = Fit(x, width, min.X, child.SizeFlagsHorizontal);
        var (top, h) = Fit(y, height, min.Y, child.SizeFlagsVertical);
        child.Place(GlobalPosition, new Rect2(new Vector2(left, top), new Vector2(w, h)));
    }

    /// <summary>The style box of the name: this control's override, else the nearest theme's for its type.</summary>
    internal StyleBox ThemeStylebox(string name)
    {
        if (_styleboxes.TryGetValue(name, out var own)) return own;
        StyleBox found = null;
        FromThemes((theme, type) => (found = theme.Stylebox(type, name)) is null ? null : 0);
        return found;
    }

    /// <summary>A text's size in lines of the theme's font: the widest line, or wrapped at the control's width.</summary>
    internal Vector2 TextSize(string text, bool wrap, string fontSizeName = "font_size")
    {
        var size = ThemeFontSize(fontSizeName);
        var widths = text.Split('\n').Select(line => Font.Measure(line, size).X).ToList();
        var lines = wrap && Size.X > 0 ? widths.Sum(w => Math.Max(1, (int)Math.Ceiling(w / Size.X))) : widths.Count;
        return new Vector2(wrap ? 0 : widths.Max(), lines * Font.Measure("", size).Y);
    }
}

public partial class BoxContainer
{
    private bool Vertical => this is VBoxContainer;
    private int Separation => ThemeConstant("separation") ?? 4;
    private float Along(Vector2 v) => Vertical ? v.Y : v.X;
    private float Across(Vector2 v) => Vertical ? v.X : v.Y;

    internal override Vector2 ContentMinimum()
    {
        var mins = Shown().Select(c => c.Minimum()).ToList();
        var along = mins.Sum(Along) + Separation * Math.Max(0, mins.Count - 1);
        var across = mins.Count == 0 ? 0 : mins.Max(Across);
        return Vertical ? new Vector2(across, along) : new Vector2(along, across);
    }

    /// <summary>As the engine: children at their minimum, the space left shared by the expanding ones (none below its minimum).</summary>
    internal override void Sort()
    {
        var children = Shown();
        var lengths = children.ToDictionary(c => c, c => Along(c.Minimum()));
        bool Expands(Control c) => (Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal).HasFlag(SizeFlags.Expand);
        var open = children.Where(Expands).ToList();
        var room = Along(Size) - Separation * Math.Max(0, children.Count - 1) - children.Where(c => !Expands(c)).Sum(c => lengths[c]);
        while (open.Count > 0)
        {
            var share = room / open.Count;
            var fixedAtMinimum = open.Where(c => lengths[c] > share).ToList();
            if (fixedAtMinimum.Count == 0) { foreach (var c in open) lengths[c] = share; break; }
            foreach (var c in fixedAtMinimum) { room -= lengths[c]; open.Remove(c); }
        }
        var spare = Along(Size) - lengths.Values.Sum() - Separation * Math.Max(0, children.Count - 1);
        var at = children.Any(Expands) ? 0 : Alignment switch { AlignmentMode.Center => spare / 2, AlignmentMode.End => spare, _ => 0 };
        foreach (var child in children)
        {
            if (Vertical) FitIn(child, 0, at, Size.X, lengths[child]);
            else FitIn(child, at, 0, lengths[child], Size.Y);
            at += lengths[child] + Separation;
        }
    }
}

public partial class MarginContainer
{
    private (float Left, float Top, float Right, float Bottom) Margins =>
        (ThemeConstant("margin_left") ?? 0, ThemeConstant("margin_top") ?? 0, ThemeConstant("margin_right") ?? 0, ThemeConstant("margin_bottom") ?? 0);

    internal override Vector2 ContentMinimum() => Padded(this, Margins);

    internal override void Sort()
    {
        var (left, top, right, bottom) = Margins;
        foreach (var child in Shown()) FitIn(child, left, top, Size.X - left - right, Size.Y - top - bottom);
    }

    /// <summary>The largest child's minimum size with the margins around it.</summary>
    internal static Vector2 Padded(Control control, (float Left, float Top, float Right, float Bottom) m)
    {
        var mins = control.Shown().Select(c => c.Minimum()).ToList();
        return new Vector2((mins.Count == 0 ? 0 : mins.Max(v => v.X)) + m.Left + m.Right, (mins.Count == 0 ? 0 : mins.Max(v => v.Y)) + m.Top + m.Bottom);
    }
}

public partial class PanelContainer
{
    private (float Left, float Top, float Right, float Bottom) Margins =>
        ThemeStylebox("panel") is { } box
            ? (Math.Max(0, box.ContentMarginLeft), Math.Max(0, box.ContentMarginTop), Math.Max(0, box.ContentMarginRight), Math.Max(0, box.ContentMarginBottom))
            : (0, 0, 0, 0);

    internal override Vector2 ContentMinimum() => MarginContainer.Padded(this, Margins);

    internal override void Sort()
    {
        var (left, top, right, bottom) = Margins;
        foreach (var child in Shown()) FitIn(child, left, top, Size.X - left - right, Size.Y - top - bottom);
    }
}

public partial class CenterContainer
{
    internal override Vector2 ContentMinimum() => MarginContainer.Padded(this, (0, 0, 0, 0));

    internal override void Sort()
    {
        foreach (var child in Shown())
        {
            var min = child.Minimum();
            var at = (Size - min) / 2;
            child.Place(GlobalPosition, new Rect2(new Vector2(MathF.Floor(at.X), MathF.Floor(at.Y)), min));
        }
    }
}

public partial class FlowContainer
{
    private int Separation(string axis) => ThemeConstant(axis + "_separation") ?? 4;

    internal override Vector2 ContentMinimum()
    {
        var rows = Rows();
        return new Vector2(Shown().Select(c => c.Minimum().X).DefaultIfEmpty(0).Max(),
            rows.Sum(r => r.Max(c => c.Minimum().Y)) + Separation("v") * Math.Max(0, rows.Count - 1));
    }

    /// <summary>Children left to right, a new row when the next would pass the width.</summary>
    private List<List<Control>> Rows()
    {
        var rows = new List<List<Control>>();
        var x = 0f;
        foreach (var child in Shown())
        {
            var width = child.Minimum().X;
            if (rows.Count == 0 || (x > 0 && x + width > Size.X)) { rows.Add([]); x = 0; }
            rows[^1].Add(child);
            x += width + Separation("h");
        }
        return rows;
    }

    internal override void Sort()
    {
        var y = 0f;
        foreach (var row in Rows())
        {
            var (x, height) = (0f, row.Max(c => c.Minimum().Y));
            foreach (var child in row)
            {
                FitIn(child, x, y, child.Minimum().X, height);
                x += child.Minimum().X + Separation("h");
            }
            y += height + Separation("v");
        }
    }
}

public partial class ScrollContainer
{
    internal override Vector2 ContentMinimum()
    {
        var child = Shown().Select(c => c.Minimum()).FirstOrDefault();
        return new Vector2(HorizontalScrollMode == ScrollMode.Disabled ? child.X : 0, VerticalScrollMode == ScrollMode.Disabled ? child.Y : 0);
    }

    /// <summary>The content at least as large as the view, moved up by the scroll; the bar's range is the content's height.</summary>
    internal override void Sort()
    {
        foreach (var child in Shown())
        {
            var min = child.Minimum();
            var height = Math.Max(min.Y, Size.Y);
            _vertical.MaxValue = height;
            _vertical.Page = Size.Y;
            ScrollVertical = ScrollVertical;
            child.Place(GlobalPosition, new Rect2(new Vector2(0, -ScrollVertical), new Vector2(Math.Max(min.X, Size.X), height)));
        }
    }
}

public partial class Label
{
    internal override Vector2 ContentMinimum() => TextSize(Text, AutowrapMode != TextServer.AutowrapMode.Off);
}

public partial class RichTextLabel
{
    internal override Vector2 ContentMinimum() => FitContent && Text.Length > 0 ? TextSize(Text, true, "normal_font_size") : Vector2.Zero;
}

public partial class Button
{
    internal override Vector2 ContentMinimum()
    {
        var box = ThemeStylebox("normal");
        var text = Text.Length > 0 ? TextSize(Text, false) : Vector2.Zero;
        return box is null ? text : text + new Vector2(Math.Max(0, box.ContentMarginLeft) + Math.Max(0, box.ContentMarginRight),
            Math.Max(0, box.ContentMarginTop) + Math.Max(0, box.ContentMarginBottom));
    }
}

public partial class LineEdit
{
    internal override Vector2 ContentMinimum() => new(0, TextSize("", false).Y);
}

public partial class TextEdit
{
    internal override Vector2 ContentMinimum() => new(0, ScrollFitContentHeight ? GetLineHeight() * (GetLineCount() + Enumerable.Range(0, GetLineCount()).Sum(GetLineWrapCount)) : 0);
}
