// Stands in for the Godot engine's C# API (GodotSharp 4.4): canvas items and controls (no layout, no drawing).
namespace Godot;

/// <summary>Visibility (with the engine's visibility_changed), modulate, and queued <c>_Draw</c> calls that draw nothing.</summary>
public partial class CanvasItem : Node
{
    private bool _visible = true;
    private bool _redraw = true;

    public event Action VisibilityChanged;

    public Color Modulate { get; set; } = Colors.White;
    public Material Material { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (!IsInsideTree() || GetParent() is CanvasItem parent && !parent.IsVisibleInTree()) return;
            if (!value) GetViewport()?.DropFocusWithin(this);
            Propagate(this);
            static void Propagate(CanvasItem item)
            {
                item._redraw = true;
                item.EmitSignal("visibility_changed");
                foreach (var child in item.GetChildren(true).OfType<CanvasItem>())
                    if (child.Visible) Propagate(child);
            }
        }
    }

    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node node = this; node is CanvasItem item; node = node.GetParent())
            if (!item.Visible) return false;
        return true;
    }

    public void QueueRedraw() => _redraw = true;

    public virtual void _Draw() { }

    /// <summary>
    /// Each Draw method here has an empty body and draws nothing. In Godot they add drawing
    /// commands to the item's canvas and are valid only while _Draw runs.
    /// </summary>
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1f, float dash = 2f, bool aligned = true, bool antialiased = false) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }

    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }

    /// <summary>The renderer's turn: <c>_Draw</c> runs for a visible item whose redraw was queued.</summary>
    internal void DrawIfQueued()
    {
        if (!_redraw || !IsVisibleInTree()) return;
        _redraw = false;
        Loop.Guard(_Draw);
    }

    internal override void EnteredTree() => _redraw = true;
}

/// <summary>A GUI control: layout members are plain stored values (nothing lays out); focus and GUI input are real.</summary>
public partial class Control : CanvasItem
{
    /// <summary>
    /// Only four of Godot's cursor shapes are here, with Godot's numbers.
    /// </summary>
    public enum CursorShape : long { Arrow = 0, Ibeam = 1, PointingHand = 2, Forbidden = 8 }
    public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }
    public enum GrowDirection : long { Begin = 0, End = 1, Both = 2 }
    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }

    public enum LayoutPreset : long
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6, CenterBottom = 7,
        Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13, HcenterWide = 14, FullRect = 15,
    }

    [Flags]
    public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public delegate void GuiInputEventHandler(InputEvent @event);

    private readonly Dictionary<StringName, int> _constants = new();
    private readonly Dictionary<StringName, StyleBox> _styleboxes = new();
    private Vector2 _size;
    internal LayoutPreset Preset;

    public event Action FocusEntered;
    public event Action FocusExited;
    public event Action MouseEntered;
    public event Action MouseExited;
    public event Action Resized;
    public event GuiInputEventHandler GuiInput;

    public Vector2 Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            EmitSignal("resized");
        }
    }

    public Vector2 GlobalPosition { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public float OffsetLeft { get; set; }
    public float OffsetTop { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetBottom { get; set; }
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public CursorShape MouseDefaultCursorShape { get; set; } = CursorShape.Arrow;
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public bool ClipContents { get; set; }
    public Theme Theme { get; set; }
    public StringName ThemeTypeVariation { get; set; } = "";
    public string TooltipText { get; set; } = "";

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) => Preset = preset;

    public void AddThemeConstantOverride(StringName name, int constant) => _constants[name] = constant;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _styleboxes[name] = stylebox;
    /// <summary>
    /// Font size overrides go into the same table as theme constants. So ThemeConstant with that
    /// name returns the override, while GetThemeFontSize never sees it and reads only the themes.
    /// In Godot, a font size override is the first thing GetThemeFontSize returns.
    /// </summary>
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _constants[name] = fontSize;

    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    public void GrabFocus()
    {
        // Outside the tree, or with FocusMode None, this returns silently. Godot reports an error
        // outside the tree and a warning for a control that cannot take focus.
        if (!IsInsideTree() || FocusMode == FocusModeEnum.None) return;
        GetViewport()?.SetFocus(this);
    }

    public bool HasFocus() => IsInsideTree() && GetViewport()?.GuiGetFocusOwner() == this;

    public void ReleaseFocus()
    {
        if (HasFocus()) GetViewport().SetFocus(null);
    }

    public virtual void _GuiInput(InputEvent @event) { }

    /// <summary>As the engine: the GuiInput signal, then <c>_GuiInput</c>, then the control's own handling, unless accepted.</summary>
    internal void CallGuiInput(InputEvent @event)
    {
        var viewport = GetViewport();
        EmitSignal("gui_input", @event);
        if (!IsInsideTree() || viewport.IsInputHandled()) return;
        Loop.Guard(() => _GuiInput(@event));
        if (!IsInsideTree() || viewport.IsInputHandled()) return;
        EngineGuiInput(@event);
    }

    /// <summary>What the engine's own control does with an input event (typing, submitting, pressing).</summary>
    internal virtual void EngineGuiInput(InputEvent @event) { }

    internal override void ExitingTree() => GetViewport()?.DropFocusWithin(this);

    /// <summary>A theme constant: this control's override, else the nearest theme's value for its type.</summary>
    internal int? ThemeConstant(string name) =>
        _constants.TryGetValue(name, out var value) ? value : FromThemes((theme, type) => theme.Constant(type, name));

    /// <summary>The font size this control draws with: from the nearest theme for its type, else the default.</summary>
    public int GetThemeFontSize(StringName name) => ThemeFontSize(name);

    internal int ThemeFontSize(string name = "font_size") =>
        FromThemes((theme, type) => theme.FontSize(type, name)) ?? FromThemes((theme, _) => theme.DefaultFontSize > 0 ? theme.DefaultFontSize : (int?)null) ?? 16;

    private int? FromThemes(Func<Theme, string, int?> lookup)
    {
        var types = new List<string>();
        if (!string.IsNullOrEmpty(ThemeTypeVariation)) types.Add(ThemeTypeVariation);
        for (var type = GetType(); type != typeof(CanvasItem); type = type.BaseType) types.Add(type.Name);
        for (var node = (Node)this; node is not null; node = node.GetParent())
            if (node is Control { Theme: { } theme })
                foreach (var type in theme.WithBases(types))
                    if (lookup(theme, type) is { } found) return found;
        return null;
    }
}

public partial class Container : Control { }

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    public AlignmentMode Alignment { get; set; }
}

public partial class VBoxContainer : BoxContainer { }
public partial class HBoxContainer : BoxContainer { }
public partial class FlowContainer : Container { }
public partial class HFlowContainer : FlowContainer { }
public partial class MarginContainer : Container { }
public partial class CenterContainer : Container { }
public partial class PanelContainer : Container { }

/// <summary>Scrolls within its bar's range; with no layout the content has no height, so the range is empty.</summary>
public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }

    private readonly VScrollBar _vertical = new() { MaxValue = 0 };
    private int _scrollVertical;

    public bool FollowFocus { get; set; }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;

    public int ScrollVertical
    {
        get => _scrollVertical;
        set => _scrollVertical = (int)Math.Clamp(value, 0, Math.Max(0, _vertical.MaxValue - _vertical.Page));
    }

    public VScrollBar GetVScrollBar() => _vertical;
}

public partial class Range : Control
{
    private double _maxValue = 100;
    private double _page;

    public event Action Changed;

    public double MaxValue
    {
        get => _maxValue;
        set { if (_maxValue != value) { _maxValue = value; EmitSignal("changed"); } }
    }

    public double Page
    {
        get => _page;
        set { if (_page != value) { _page = value; EmitSignal("changed"); } }
    }
}

public partial class ScrollBar : Range { }
public partial class VScrollBar : ScrollBar { }

public partial class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }
    public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}
