/*
 * Builds small controls that the caller then places in the tree. Row and Column pass through Fill,
 * which sets the gap and lets mouse events pass. Decorative pieces such as spacers, centering
 * wrappers and plain text ignore the mouse, so clicks reach what lies beneath. Clear empties a
 * node of its children.
 */
using Godot;
using Theme = Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// Construction kit for the small, repeated shapes: labels, tactile controls,
/// spacers. Everything lands flat.
/// </summary>
public static class Ui
{
    /// <summary>
    /// The style's enum name becomes the theme type variation. Wrapping labels expand to fill the
    /// width they wrap in; non-wrapping ones shrink to their text.
    /// </summary>
    public static Label Text(string text,
        Theme.TextStyle style = Theme.TextStyle.Interface, bool wrap = true, bool small = false, bool selectable = false)
    {
        var label = new Label
        {
            Text = text,
            ThemeTypeVariation = style.ToString(),
            AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = wrap ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkBegin,
        };
        // Small: the size of the reading chrome's small labels.
        if (small) label.AddThemeFontSizeOverride("font_size", Theme.Typography.Size(Theme.TextStyle.Meta));
        // A Label cannot hold a selection: a selectable one takes the mouse and copies its text on a double click.
        if (selectable)
        {
            // Pass lets the label receive the double click while still handing the event on to its
            // parents.
            label.MouseFilter = Control.MouseFilterEnum.Pass;
            label.MouseDefaultCursorShape = Control.CursorShape.Ibeam;
            // Reads label.Text at click time, so later changes to the text are copied too.
            label.GuiInput += e => { if (e is InputEventMouseButton { DoubleClick: true }) DisplayServer.ClipboardSet(label.Text); };
        }
        return label;
    }

    /// <summary>
    /// FitContent grows the height to the text and ScrollActive off leaves scrolling to an
    /// enclosing container; the text is selectable with a context menu, but FocusMode None keeps it
    /// out of focus.
    /// </summary>
    public static RichTextLabel Prose(string text, string variation = "Prose")
        => new()
        {
            Text = text,
            ThemeTypeVariation = variation,
            FitContent = true,
            ScrollActive = false,
            SelectionEnabled = true,
            ContextMenuEnabled = true,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass,
            FocusMode = Control.FocusModeEnum.None,
        };

    /// <summary>
    /// Children are added in argument order, with gap as the spacing between them.
    /// </summary>
    public static VBoxContainer Column(int gap = 0, params Control[] children)
        => Fill(new VBoxContainer(), gap, children);

    public static HBoxContainer Row(int gap = 0, params Control[] children)
        => Fill(new HBoxContainer(), gap, children);

    /// <summary>
    /// Height comes first: Space(12) is a 12 px vertical gap with no width.
    /// </summary>
    public static Control Space(int height, int width = 0)
        => new() { CustomMinimumSize = new Vector2(width, height),
                   MouseFilter = Control.MouseFilterEnum.Ignore };

    /// <summary>
    /// Expands both ways and pushes its siblings apart: in a Row of Text, Spring and Button, the
    /// button sits at the far edge.
    /// </summary>
    public static Control Spring()
        => new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                   SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                   MouseFilter = Control.MouseFilterEnum.Ignore };

    /// <summary>Pad a control with the given insets.</summary>
    public static MarginContainer Margin(Control child, int left, int top, int right, int bottom)
    {
        var m = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        m.AddThemeConstantOverride("margin_left", left);
        m.AddThemeConstantOverride("margin_top", top);
        m.AddThemeConstantOverride("margin_right", right);
        m.AddThemeConstantOverride("margin_bottom", bottom);
        m.AddChild(child);
        return m;
    }

    /// <summary>Pad a control by the same inset left and right, and above and below.</summary>
    public static MarginContainer Margin(Control child, int x, int y) => Margin(child, x, y, x, y);

    public static Button Button(string text, string variation, System.Action onPressed,
        string tooltip = null)
    {
        var b = new Button { Text = text, ThemeTypeVariation = variation };
        // A null tooltip becomes empty, which shows no tooltip.
        b.TooltipText = tooltip ?? "";
        b.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        b.Pressed += onPressed;
        return b;
    }

    /// <summary>Center a control both ways.</summary>
    public static CenterContainer Centered(Control child)
    {
        var c = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // The full-rect anchors make it fill a plain Control parent; inside a container, the
        // container's layout decides its size.
        c.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        c.AddChild(child);
        return c;
    }

    public static void Clear(Node node)
    {
        // GetChildren returns an array made before the loop, so removing children inside it does
        // not skip any.
        foreach (Node child in node.GetChildren())
        {
            // Removing at once frees the node for new children in the same frame, while QueueFree
            // defers the actual free to the end of the frame.
            node.RemoveChild(child);
            child.QueueFree();
        }
    }

    private static T Fill<T>(T box, int gap, Control[] children) where T : BoxContainer
    {
        // Every box gets an explicit separation, so gap 0 means touching children.
        box.AddThemeConstantOverride("separation", gap);
        box.MouseFilter = Control.MouseFilterEnum.Pass;
        foreach (var child in children) box.AddChild(child);
        return box;
    }
}
