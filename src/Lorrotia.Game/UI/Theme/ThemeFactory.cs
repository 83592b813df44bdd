/*
 * Builds the game's Godot Theme from the Tokens values, aliased as T. Build creates the theme with
 * the reading font and the scaled interface size as defaults, then each private section writes
 * items for built-in control types and for named type variations such as "Prose", "Tab", "Outline"
 * or "Composer". A control picks up a variation by setting its theme type variation to that name.
 * Flat, Empty, Pad and FocusRing are the shared style box helpers. Every font size passes through
 * Typography.Scaled, so sizes follow that scaling.
 */
using System;
using Godot;
using T = Lorrotia.Game.UI.Theme.Tokens;

namespace Lorrotia.Game.UI.Theme;

public static class ThemeFactory {
    /// <summary>
    /// Each call builds a new Theme with new style boxes. Font and size values are read from Fonts
    /// and Typography at call time.
    /// </summary>
    public static Godot.Theme Build() {
        var theme = new Godot.Theme { DefaultFont = Fonts.Get(FontRole.Reading), DefaultFontSize = Typography.Scaled(T.SizeInterface) };
        Labels(theme);
        RichText(theme);
        Buttons(theme);
        Inputs(theme);
        Panels(theme);
        Scrolling(theme);
        Tooltips(theme);
        return theme;
    }

    /// <summary>
    /// Draws a 2px GoldBright border and no fill. Callers pass the radius of the control it
    /// surrounds: 8 for Button, 6 for Tab, 14 for Outline buttons and text inputs.
    /// </summary>
    public static StyleBox FocusRing(int radius = 8) {
        var box = Flat(Colors.Transparent, radius, T.GoldBright, 2);
        box.DrawCenter = false; // a ring, never a fill
        // Pushes the ring 4px outside the control's rectangle on every side, so it encloses the
        // control rather than covering its edge.
        box.SetExpandMarginAll(4);
        return box;
    }

    /// <summary>A plain, finished paper surface — no bevel, no rule.</summary>
    public static StyleBoxFlat Flat(Color bg, int radius = 0, Color? border = null, int borderWidth = 0) {
        var box = new StyleBoxFlat { BgColor = bg, AntiAliasing = true };
        box.SetCornerRadiusAll(radius);
        // A border is drawn only when a colour is given and the width is above zero. Flat(bg, r)
        // therefore has no border, and callers such as the active tab set a single edge on the
        // result themselves.
        if (border is { } rule && borderWidth > 0) { box.BorderColor = rule; box.SetBorderWidthAll(borderWidth); }
        return box;
    }

    /// <summary>
    /// StyleBoxEmpty draws nothing and only supplies content margins: x on the left and right, y on
    /// the top and bottom. Empty() gives all-zero margins, which removes the control's default
    /// padding.
    /// </summary>
    static StyleBoxEmpty Empty(int x = 0, int y = 0) {
        var box = new StyleBoxEmpty();
        box.ContentMarginLeft = x;
        box.ContentMarginRight = x;
        box.ContentMarginTop = y;
        box.ContentMarginBottom = y;
        return box;
    }

    static void Labels(Godot.Theme t) {
        t.SetColor("font_color", "Label", T.Ivory);
        t.SetFont("font", "Label", Fonts.Get(FontRole.Reading));
        t.SetFontSize("font_size", "Label", Typography.Scaled(T.SizeInterface));
        // Each TextStyle member becomes a Label variation named by its ToString() text, styled
        // from Typography.Spec. Renaming a member renames the variation that controls refer to.
        foreach (var style in Enum.GetValues<TextStyle>()) {
            var spec = Typography.Spec(style);
            var name = style.ToString();
            t.SetTypeVariation(name, "Label");
            t.SetFont("font", name, Fonts.Get(spec.Font));
            t.SetFontSize("font_size", name, Typography.Scaled(spec.Size));
            t.SetColor("font_color", name, spec.Color);
            t.SetConstant("line_spacing", name, spec.LineSpacing);
        }
    }

    static void RichText(Godot.Theme t) {
        // A null baseType styles the named type directly instead of declaring it a variation. The
        // RichTextLabel baseline uses this, because a type should not be made a variation of
        // itself.
        void Rich(string name, int size, Color color, int lineGap, string? baseType = "RichTextLabel") {
            if (baseType != null)
                t.SetTypeVariation(name, baseType);
            t.SetFont("normal_font", name, Fonts.Get(FontRole.Reading));
            t.SetFont("italics_font", name, Fonts.Get(FontRole.ReadingItalic));
            t.SetFont("bold_font", name, Fonts.Get(FontRole.ReadingMedium));
            // Bold italic reuses the italic face, and bold uses the medium weight.
            t.SetFont("bold_italics_font", name, Fonts.Get(FontRole.ReadingItalic));
            // All five size slots, mono included, get the same scaled size.
            foreach (var sizeName in new[] {
                "normal_font_size", "italics_font_size", "bold_font_size", "bold_italics_font_size", "mono_font_size" })
                t.SetFontSize(sizeName, name, Typography.Scaled(size));
            t.SetColor("default_color", name, color);
            t.SetColor("selection_color", name, T.Selection);
            t.SetColor("font_selected_color", name, new Color("#FFF7E8"));
            t.SetConstant("line_separation", name, lineGap);
            // Empty normal and focus boxes leave rich text unframed, with no focus outline.
            t.SetStylebox("normal", name, Empty());
            t.SetStylebox("focus", name, Empty());
        }
        // The variations below re-set every item this function writes, so none of them relies on
        // baseline values through inheritance.
        Rich("RichTextLabel", T.SizeReading, T.Ivory, 7, null); // baseline
        Rich("Prose", T.SizeReading, T.Ivory, 7);
        Rich("Prologue", T.SizeReading, T.IvoryMuted, 7); // intro band — dimmer than prose
        Rich("Synopsis", T.SizeSynopsis, T.IvoryMuted, 6);
        Rich("NoteText", 20, T.IvoryMuted, 5); // margin note
    }

    static void Buttons(Godot.Theme t) {
        t.SetFont("font", "Button", Fonts.Get(FontRole.Display));
        t.SetFontSize("font_size", "Button", Typography.Scaled(20));
        SetButtonColors(t, "Button", T.Gold, T.GoldBright, T.GoldBright, T.Tertiary);
        // Every state uses the same borderless empty box with 8/6 padding. A plain Button is text
        // only, and the focus ring is the only frame it ever draws.
        foreach (var name in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            t.SetStylebox(name, "Button", Empty(8, 6));
        t.SetStylebox("focus", "Button", FocusRing(8));

        // Nav tab — transparent until hover; the active tab raises a surface
        // over a gold underline.
        t.SetTypeVariation("Tab", "Button");
        t.SetFont("font", "Tab", Fonts.Get(FontRole.Display));
        t.SetFontSize("font_size", "Tab", Typography.Scaled(T.SizeTab));
        SetButtonColors(t, "Tab", T.Secondary, T.Ivory, T.Ivory, T.Tertiary);
        t.SetColor("font_pressed_color", "Tab", T.Ivory);
        t.SetColor("font_hover_pressed_color", "Tab", T.Ivory);
        // Every tab state uses the same 14/7 padding, so the label does not shift when the state
        // changes.
        var tabRest = Flat(Colors.Transparent, T.RadiusTab);
        Pad(tabRest, 14, 7);
        var tabHover = Flat(T.SurfaceRaised, T.RadiusTab);
        Pad(tabHover, 14, 7);
        var tabActive = Flat(T.ActiveBg, T.RadiusTab);
        // Only the bottom border width is set. The single 1px GoldDim edge forms the underline
        // beneath the raised active surface.
        tabActive.BorderColor = T.GoldDim;
        tabActive.BorderWidthBottom = 1;
        Pad(tabActive, 14, 7);
        t.SetStylebox("normal", "Tab", tabRest);
        t.SetStylebox("hover", "Tab", tabHover);
        // Pressed and hover_pressed share the active box, so a toggled tab looks the same whether
        // or not it is hovered.
        t.SetStylebox("pressed", "Tab", tabActive);
        t.SetStylebox("hover_pressed", "Tab", tabActive);
        // A disabled tab looks like one at rest; only its Tertiary font colour differs.
        t.SetStylebox("disabled", "Tab", tabRest);
        t.SetStylebox("focus", "Tab", FocusRing(6));

        // Ghost — inline choices: display italic, dim gold.
        t.SetTypeVariation("Ghost", "Button");
        t.SetFont("font", "Ghost", Fonts.Get(FontRole.DisplayItalic));
        t.SetFontSize("font_size", "Ghost", Typography.Scaled(T.SizeInterface));
        SetButtonColors(t, "Ghost", T.Gold, T.GoldBright, T.GoldBright, T.Tertiary);

        // Outline — bordered secondary buttons.
        t.SetTypeVariation("Outline", "Button");
        t.SetFont("font", "Outline", Fonts.Get(FontRole.DisplayMedium));
        t.SetFontSize("font_size", "Outline", Typography.Scaled(20));
        SetButtonColors(t, "Outline", T.Ivory, T.Ivory, T.GoldBright, T.Tertiary);
        var outlineRest = Flat(Colors.Transparent, T.RadiusButton, T.GoldDim, 1);
        Pad(outlineRest, 18, 9);
        // Hover and pressed share this box. It lifts the rule from GoldDim to Gold and fills it
        // with ActiveBg.
        var outlineActive = Flat(T.ActiveBg, T.RadiusButton, T.Gold, 1);
        Pad(outlineActive, 18, 9);
        var outlineDisabled = Flat(Colors.Transparent, T.RadiusButton, T.Line, 1);
        Pad(outlineDisabled, 18, 9);
        t.SetStylebox("normal", "Outline", outlineRest);
        t.SetStylebox("hover", "Outline", outlineActive);
        t.SetStylebox("pressed", "Outline", outlineActive);
        t.SetStylebox("disabled", "Outline", outlineDisabled);
        // Radius 14 matches RadiusButton, the outline's own corner.
        t.SetStylebox("focus", "Outline", FocusRing(14));
    }

    /// <summary>
    /// Focus font colour reuses the hover colour, so keyboard focus reads like hover. Hover-pressed
    /// reuses the pressed colour. Icon colours mirror the font colours, so button icons tint
    /// together with their text.
    /// </summary>
    static void SetButtonColors(Godot.Theme t, String type, Color normal, Color hover, Color pressed, Color disabled) {
        t.SetColor("font_color", type, normal);
        t.SetColor("font_hover_color", type, hover);
        t.SetColor("font_pressed_color", type, pressed);
        t.SetColor("font_hover_pressed_color", type, pressed);
        t.SetColor("font_focus_color", type, hover);
        t.SetColor("font_disabled_color", type, disabled);
        t.SetColor("icon_normal_color", type, normal);
        t.SetColor("icon_hover_color", type, hover);
        t.SetColor("icon_pressed_color", type, pressed);
        t.SetColor("icon_disabled_color", type, disabled);
    }

    /// <summary>
    /// TextEdit and LineEdit get identical settings. One box instance serves both normal and
    /// read-only, so both states look the same.
    /// </summary>
    static void Inputs(Godot.Theme t) {
        foreach (var type in new[] { "TextEdit", "LineEdit" })
        {
            t.SetFont("font", type, Fonts.Get(FontRole.Reading));
            t.SetFontSize("font_size", type, Typography.Scaled(20));
            t.SetColor("font_color", type, T.Ivory);
            t.SetColor("font_placeholder_color", type, T.Placeholder);
            t.SetColor("caret_color", type, T.GoldBright);
            t.SetColor("selection_color", type, T.Selection);
            var box = Flat(T.InputBg, 14, T.Line, 1);
            Pad(box, 14, 10);
            t.SetStylebox("normal", type, box);
            t.SetStylebox("read_only", type, box);
            // Radius 14 matches the input box's corner radius from the Flat call above.
            t.SetStylebox("focus", type, FocusRing(14));
        }

        // Composer text view — unframed italic on the paper; the tray
        // around it is a Composer panel.
        t.SetTypeVariation("ComposerInput", "TextEdit");
        t.SetFont("font", "ComposerInput", Fonts.Get(FontRole.DisplayItalic));
        t.SetFontSize("font_size", "ComposerInput", Typography.Scaled(27));
        t.SetColor("font_color", "ComposerInput", T.Ivory);
        t.SetColor("font_placeholder_color", "ComposerInput", T.Placeholder);
        t.SetColor("caret_color", "ComposerInput", T.GoldBright);
        t.SetColor("background_color", "ComposerInput", Colors.Transparent);
        t.SetConstant("line_spacing", "ComposerInput", 4);
        // Focus is also an empty box here, which replaces the focus ring ComposerInput would
        // otherwise inherit from TextEdit.
        foreach (var name in new[] { "normal", "focus", "read_only" })
            t.SetStylebox(name, "ComposerInput", Empty(0, 8));
    }

    static void Panels(Godot.Theme t) {
        t.SetStylebox("panel", "PanelContainer", Empty());

        // Composer panel body.
        t.SetTypeVariation("Composer", "PanelContainer");
        // Margins are uneven: 22 on the left and 12 on the right. The faint shadow (alpha 0.10,
        // size 25) lifts the tray only slightly.
        var composer = Flat(T.ComposerBg, 20, T.ComposerBorder, 1);
        composer.ContentMarginLeft = 22;
        composer.ContentMarginRight = 12;
        composer.ContentMarginTop = 10;
        composer.ContentMarginBottom = 10;
        composer.ShadowColor = new Color(0, 0, 0, 0.10f);
        composer.ShadowSize = 25;
        t.SetStylebox("panel", "Composer", composer);

        // Confirmation overlay — raised surface with a bright rule.
        t.SetTypeVariation("Overlay", "PanelContainer");
        var overlay = Flat(T.SurfaceRaised, 18, T.LineBright, 1);
        Pad(overlay, 34, 28);
        // This shadow (alpha 0.45, size 40) is far heavier than the composer's, so a confirmation
        // overlay stands out over everything beneath it.
        overlay.ShadowColor = new Color(0, 0, 0, 0.45f);
        overlay.ShadowSize = 40;
        t.SetStylebox("panel", "Overlay", overlay);

        // Secondary strip: a low paper, visible but never louder than the composer.
        t.SetTypeVariation("Whisper", "PanelContainer");
        // new Color(color, alpha) keeps Surface's RGB and sets alpha to 0.94.
        var whisper = Flat(new Color(T.Surface, 0.94f), 14, T.Line, 1);
        Pad(whisper, 20, 12);
        t.SetStylebox("panel", "Whisper", whisper);

        // Opening continuation / previous choice.
        t.SetTypeVariation("OpeningContinuation", "PanelContainer");
        var continuation = Flat(new Color(T.ActiveBg, 0.58f), 6);
        // Only the left border width is set, so the box shows a 2px vertical GoldDim rule down its
        // leading edge over a translucent ActiveBg fill.
        continuation.BorderColor = T.GoldDim;
        continuation.BorderWidthLeft = 2;
        Pad(continuation, 18, 12);
        t.SetStylebox("panel", "OpeningContinuation", continuation);
    }

    static void Scrolling(Godot.Theme t) {
        t.SetStylebox("panel", "ScrollContainer", Empty());
        foreach (var bar in new[] { "VScrollBar", "HScrollBar" })
        {
            // The track draws nothing; only its 3px margins on every side show. One instance
            // serves both scroll and scroll_focus, so focus does not change the track.
            var thin = new StyleBoxEmpty();
            thin.ContentMarginLeft = thin.ContentMarginRight = 3;
            thin.ContentMarginTop = thin.ContentMarginBottom = 3;
            t.SetStylebox("scroll", bar, thin);
            t.SetStylebox("scroll_focus", bar, thin);
            // The grabber is Line at 0.8 alpha at rest, GoldDim when highlighted and Gold while
            // dragged, with 3px rounded corners.
            t.SetStylebox("grabber", bar, Flat(T.Line with { A = 0.8f }, 3));
            t.SetStylebox("grabber_highlight", bar, Flat(T.GoldDim, 3));
            t.SetStylebox("grabber_pressed", bar, Flat(T.Gold, 3));
        }
    }

    /// <summary>
    /// TooltipPanel and TooltipLabel are the type names Godot uses for its built-in tooltip, so
    /// this styles every default tooltip.
    /// </summary>
    static void Tooltips(Godot.Theme t) {
        var box = Flat(T.SurfaceRaised, 8, T.Line, 1);
        Pad(box, 12, 6);
        t.SetStylebox("panel", "TooltipPanel", box);
        t.SetFont("font", "TooltipLabel", Fonts.Get(FontRole.DisplayItalic));
        t.SetFontSize("font_size", "TooltipLabel", Typography.Scaled(18));
        t.SetColor("font_color", "TooltipLabel", T.IvoryMuted);
    }

    /// <summary>
    /// Overwrites all four content margins on an existing box: x on the left and right, y on the
    /// top and bottom. Flat leaves margins untouched, so the callers above pad after creating each
    /// box.
    /// </summary>
    static void Pad(StyleBox box, int x, int y) {
        box.ContentMarginLeft = x;
        box.ContentMarginRight = x;
        box.ContentMarginTop = y;
        box.ContentMarginBottom = y;
    }
}
