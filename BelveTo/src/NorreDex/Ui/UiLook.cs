/*
 * Holds the look as mutable static state: palette colours, the Light and Pixel switches, and font
 * paths. Every style, font and texture is derived from that state at the moment it is built. Ink,
 * Raised and Line are recomputed on every read. Fonts and the Theme are cached until Invalidate
 * clears both caches and raises Changed, so any mutation must be followed by Invalidate or
 * UseRealm before Theme(), Body() or Display() reflect it. Dot, Knob, Pill and GlowTexture build a
 * new texture on every call.
 */
using Godot;
using System.Collections.Generic;
using System.IO;

namespace NorreDex.Ui;

/// <summary>
/// Site look for native windows: minimal dark, one ember accent.
/// Everything derives from this class — its assets, paths and surface constants; no consumer ships
/// its own look.
/// </summary>
public static class UiLook
{
    /// <summary>
    /// Gold tints pressed buttons, slider fills, the caret, text selection, the focused field
    /// border and the "on" switch; UseRealm replaces it with its hot argument.
    /// </summary>
    public static Color Gold = new Color(1f, 0.22f, 0.37f); // crimson ember
    public static Color Text = new Color(0.96f, 0.96f, 0.97f);
    public static Color Muted = new Color(0.6f, 0.6f, 0.62f);
    public static Color Deep = new Color(0.11f, 0.11f, 0.12f);
    public static Color Glow = new Color(0.35f, 0.35f, 0.4f);
    public static Color Cool = new Color(0.39f, 0.82f, 1f); // cyan radial light

    /// <summary>
    /// Only the dark palette reads InkColor; in the light palette Ink uses black instead.
    /// </summary>
    public static Color InkColor = Colors.White; // glyph & control fill over dark
    /// <summary>
    /// KnobColor fills slider knobs and switch knobs in both palettes.
    /// </summary>
    public static Color KnobColor = Colors.White; // highlight stroke (always light)
    public static Color OnAccent = Colors.White; // text/glyphs sitting on a Gold fill
    /// <summary>
    /// Line is a property, so it follows Light on every read without an Invalidate; in the dark
    /// palette it is InkColor at alpha 0.09.
    /// </summary>
    public static Color Line => Ink(0.09f);
    /// <summary>
    /// Box uses Radius when it is given a negative radius; GlassBox adds 4 to it and popup menus
    /// add 2. Pixel mode forces every corner to 0 anyway.
    /// </summary>
    public static int Radius = 8;
    public static float GlassAlpha = 0.55f;

    /// <summary>Raised by <see cref="Invalidate"/> so native windows redraw themselves.</summary>
    public static event System.Action Changed;

    /// <summary>
    /// Keeps the given alpha and swaps only the base colour, so one alpha ladder works in both
    /// palettes: Ink(0.07f) is 7% white over dark and 7% black over light.
    /// </summary>
    public static Color Ink(float alpha) => Light ? new Color(0, 0, 0, alpha) : new Color(InkColor, alpha);
    public static Color Surface(float alpha = 1f) => new(Deep, alpha);
    /// <summary>
    /// Light surfaces are pure white at the given alpha; dark ones are Deep lightened by 7%.
    /// </summary>
    public static Color Raised(float alpha = 1f) => Light ? new Color(1, 1, 1, alpha) : new Color(Deep.Lightened(0.07f), alpha);

    /// <summary>Swap the realm palette; text and muted colours follow <see cref="Light"/>. <see cref="Gold"/> is always the bright accent.</summary>
    public static void UseRealm(Color deep, Color mid, Color hot, Color cool)
    {
        // Text and Muted are chosen from Light's current value, so Light must be set before this
        // call. Invalidate runs last, so listeners only ever see the complete new palette.
        Gold = hot;
        Deep = deep;
        Glow = mid;
        Cool = cool;
        Text = Light ? new Color(0.11f, 0.11f, 0.12f) : new Color(0.96f, 0.96f, 0.97f);
        Muted = Light ? new Color(0.43f, 0.43f, 0.45f) : new Color(0.6f, 0.6f, 0.62f);
        Invalidate();
    }

    /// <summary>
    /// Keyed by "path:weight:spacing"; Invalidate empties it so fonts are rebuilt with the current
    /// Pixel setting.
    /// </summary>
    static readonly Dictionary<string, Font> Fonts = new();

    /// <summary>UI sans.</summary>
    public static string BodyFontPath = "res://addons/norredex/ui/fonts/Inter.ttf";

    /// <summary>Headings only; same face as the body by default so everything reads as one typeface.</summary>
    public static string DisplayFontPath = "res://addons/norredex/ui/fonts/Inter.ttf";

    /// <summary>
    /// True = the light palette (white surfaces & black ink).
    /// </summary>
    public static bool Light;

    /// <summary>Point-art houses: crisp pixel-for-pixel text, no smoothing.</summary>
    public static bool Pixel;

    /// <summary>
    /// Null means the next Theme() call rebuilds from the current palette.
    /// </summary>
    static Theme _theme;

    /// <summary>Bust every cached style, texture and font, then notify listeners. Call after any look mutation.</summary>
    public static void Invalidate()
    {
        // Caches are cleared before Changed fires, so a handler that calls Theme() or Body() gets
        // objects rebuilt from the new state rather than stale ones.
        _theme = null;
        Fonts.Clear();
        Changed?.Invoke();
    }

    /// <summary>Headings. Heavy by default.</summary>
    public static Font Display(int weight = 600, int spacing = 0) => MakeFont(DisplayFontPath, weight, spacing);

    /// <summary>Interface text, honouring the <see cref="BodyFontPath"/> global.</summary>
    public static Font Body(int weight = 500) => MakeFont(BodyFontPath, weight, 0);

    /// <summary>Interface text at a specific heft, for the handful of callers that need one.</summary>
    public static Font FontAt(string path, int weight = 600, int spacing = 0) => MakeFont(path, weight, spacing);

    static Font MakeFont(string path, int weight, int spacing)
    {
        // Each distinct weight or spacing gets its own cached variation; Body(450) and Body(550)
        // are two entries over the same source file.
        var key = $"{path}:{weight}:{spacing}";
        if (Fonts.TryGetValue(key, out var f))
        {
            return f;
        }

        // Paths known to the resource system are loaded as resources; any other path goes to
        // LoadExternal, which reads from disk.
        Font source = ResourceLoader.Exists(path) ? GD.Load<Font>(path) : LoadExternal(path);
        // Instances carry their own weight axis, so several faces share one master.
        f = new FontVariation { BaseFont = source, SpacingGlyph = spacing, Fallbacks = [ThemeDB.FallbackFont] };
        // Weight is applied through the OpenType "wght" variation axis; the primary text server
        // converts the axis name to its tag.
        var server = TextServerManager.GetPrimaryInterface();
        ((FontVariation)f).VariationOpentype = new Godot.Collections.Dictionary
        {
            [server.NameToTag("wght")] = weight,
        };
        // Antialiasing and hinting are set on the source FontFile, not on the variation, using
        // Pixel's value at build time; changing Pixel therefore needs Invalidate before it takes
        // effect.
        if (source is FontFile ff)     // pixel faces stay pixel-exact
        {
            ff.Antialiasing = Pixel ? TextServer.FontAntialiasing.None : TextServer.FontAntialiasing.Gray;
            ff.Hinting = Pixel ? TextServer.Hinting.Normal : TextServer.Hinting.Light;
        }
        Fonts[key] = f;
        return f;
    }

    static Font LoadExternal(string path)
    {
        var ff = new FontFile();
        // Both checks run, so both engine paths and plain OS paths are accepted. A missing file
        // returns the engine fallback font instead of an empty FontFile.
        if (Godot.FileAccess.FileExists(path) || File.Exists(path))
        {
            ff.LoadDynamicFont(path);
        }
        else
        {
            return ThemeDB.FallbackFont;
        }
        return ff;
    }

    /// <summary>A themed label; headings pass <see cref="Display"/>.</summary>
    public static Label MakeLabel(string text, Font font, int size, Color? color = null)
    {
        var label = new Label { Text = text };
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        // The overrides are fixed on the label when it is made: a null colour captures Text as it
        // is now, and a later Invalidate does not recolour this label.
        label.AddThemeColorOverride("font_color", color ?? Text);
        return label;
    }

    /// <summary>Rounded flat card — the whole panel/button language, defined once.</summary>
    public static StyleBoxFlat Box(Color bg, int radius = -1, Color? border = null, int width = 0)
    {
        // Only negative values mean "use the default"; 0 is a valid request for square corners.
        if (radius < 0)
        {
            radius = Radius;
        }
        // With no border colour and width 0, no border is drawn.
        var s = new StyleBoxFlat { BgColor = bg, BorderColor = border ?? new Color(0, 0, 0, 0) };
        // The default padding is 12 horizontal and 8 vertical; Pad overwrites it where a control
        // needs tighter insets.
        s.ContentMarginLeft = s.ContentMarginRight = 12;
        s.ContentMarginTop = s.ContentMarginBottom = 8;
        s.AntiAliasing = !Pixel;
        // Pixel mode ignores the requested radius and turns off edge smoothing, so cards stay
        // hard-edged.
        s.SetCornerRadiusAll(Pixel ? 0 : radius);
        s.SetBorderWidthAll(width);
        return s;
    }

    /// <summary>Lifted glass card with a soft dark ground shadow.</summary>
    public static StyleBoxFlat GlassBox(int radius = -1)
    {
        // With defaults this is a 12px radius, a 1px ink hairline and a shadow dropped 4px, which
        // is darker in the dark palette (alpha 0.35 against 0.12).
        var s = Box(Raised(0.97f), radius < 0 ? Radius + 4 : radius, Ink(0.08f), 1);
        s.ShadowColor = new Color(0, 0, 0, Light ? 0.12f : 0.35f);
        s.ShadowSize = 14;
        s.ShadowOffset = new Vector2(0, 4);
        return s;
    }

    /// <summary>
    /// Pad mutates the box it is given and returns that same box, so it can wrap Box calls inline;
    /// padding a box that is already stored elsewhere changes it there too.
    /// </summary>
    static StyleBoxFlat Pad(StyleBoxFlat s, int h, int v)
    {
        s.ContentMarginLeft = s.ContentMarginRight = h;
        s.ContentMarginTop = s.ContentMarginBottom = v;
        return s;
    }

    /// <summary>The whole look, applied to root Controls so every child inherits.</summary>
    public static Theme Theme()
    {
        // Callers receive the same instance until Invalidate nulls it.
        if (_theme != null)
        {
            return _theme;
        }
        var onAccent = OnAccent; // ink for accent-filled surfaces
        // Body(450) becomes the default for every control type not given its own font; buttons
        // override it with 550.
        var t = new Theme { DefaultFont = Body(450), DefaultFontSize = 13 };
        t.SetColor("font_color", "Label", Text);

        // The fill alpha rises from 0.03 (disabled) through 0.07 (normal) to 0.12 (hover), while
        // pressed states switch to a Gold tint; every state shares 12x5 padding so labels don't
        // jump between states.
        t.SetStylebox("normal", "Button", Pad(Box(Ink(0.07f)), 12, 5));
        t.SetStylebox("hover", "Button", Pad(Box(Ink(0.12f)), 12, 5));
        t.SetStylebox("pressed", "Button", Pad(Box(new Color(Gold, 0.2f)), 12, 5));
        t.SetStylebox("hover_pressed", "Button", Pad(Box(new Color(Gold, 0.26f)), 12, 5));
        t.SetStylebox("disabled", "Button", Pad(Box(Ink(0.03f)), 12, 5));
        // Godot draws a focus ring around the current button; ours relies on the hover fill alone, so the ring goes.
        t.SetStylebox("focus", "Button", new StyleBoxEmpty());
        t.SetColor("font_color", "Button", Text);
        t.SetColor("font_hover_color", "Button", Text);
        t.SetColor("font_pressed_color", "Button", Gold);
        t.SetColor("font_hover_pressed_color", "Button", Gold);
        t.SetColor("font_focus_color", "Button", Text);
        t.SetColor("font_disabled_color", "Button", new Color(Muted, 0.6f));
        t.SetColor("icon_normal_color", "Button", Text);
        t.SetColor("icon_hover_color", "Button", Text);
        t.SetColor("icon_pressed_color", "Button", Gold);
        t.SetFont("font", "Button", Body(550));

        // Primary action (Send, Create): ember fill.
        t.SetTypeVariation("AccentButton", "Button");
        // Controls opt in by setting their theme type variation to AccentButton; items not set
        // here, such as focus and the disabled state, fall back to Button's.
        t.SetStylebox("normal", "AccentButton", Pad(Box(Gold), 14, 5));
        t.SetStylebox("hover", "AccentButton", Pad(Box(Gold.Lightened(0.08f)), 14, 5));
        t.SetStylebox("pressed", "AccentButton", Pad(Box(Gold.Darkened(0.1f)), 14, 5));
        t.SetStylebox("hover_pressed", "AccentButton", Pad(Box(Gold.Darkened(0.1f)), 14, 5));
        foreach (var colour in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color", "font_focus_color" })
        {
            // All five text states use the ink captured at the start of the build, so label text
            // stays readable on the Gold fill.
            t.SetColor(colour, "AccentButton", onAccent);
        }

        // Plain text buttons (Edit, in-row actions): no chrome until hovered.
        t.SetTypeVariation("FlatButton", "Button");
        // Only normal, hover and pressed are overridden; the other states fall back to Button's
        // boxes.
        t.SetStylebox("normal", "FlatButton", Pad(Box(new Color(0, 0, 0, 0)), 8, 4));
        t.SetStylebox("hover", "FlatButton", Pad(Box(Ink(0.08f)), 8, 4));
        t.SetStylebox("pressed", "FlatButton", Pad(Box(Ink(0.12f)), 8, 4));

        // Sliders: a soft ink track, a gold fill and a lit knob — no native greys.
        var sliderTrack = Box(Ink(0.14f), 2);
        // The 2px top and bottom margins give the horizontal track its thickness; the VSlider copy
        // below moves them to left and right so the vertical track gets the same width.
        sliderTrack.ContentMarginTop = sliderTrack.ContentMarginBottom = 2;
        sliderTrack.ContentMarginLeft = sliderTrack.ContentMarginRight = 0;
        foreach (var k in new[] { "HSlider", "VSlider" })
        {
            // Each slider kind gets its own copy, so the VSlider margin change does not alter the
            // HSlider box.
            var slider = (StyleBoxFlat)sliderTrack.Duplicate();
            if (k == "VSlider")
            {
                slider.ContentMarginLeft = 2;
                slider.ContentMarginRight = 2;
                slider.ContentMarginTop = 0;
                slider.ContentMarginBottom = 0;
            }
            t.SetStylebox("slider", k, slider);
            t.SetStylebox("grabber_area", k, Box(Gold, 2));
            t.SetStylebox("grabber_area_highlight", k, Box(Gold, 2));
            // The highlighted grabber is 2px larger, so the knob swells on hover.
            t.SetIcon("grabber", k, Knob(14));
            t.SetIcon("grabber_highlight", k, Knob(16));
            t.SetStylebox("focus", k, new StyleBoxEmpty());
        }

        // Switches (CheckButton / CheckBox): an ember pill with a light knob when on, a dark pill when off.
        foreach (var k in new[] { "CheckButton", "CheckBox" })
        {
            // Both toggle types share the same pill images. Their fill is taken from Gold and Ink
            // when the theme is built.
            t.SetIcon("checked", k, Pill(true));
            t.SetIcon("unchecked", k, Pill(false));
            foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "focus" })
            {
                // Each state gets its own empty box with 3px vertical margins, which drops the
                // native frame but keeps row height.
                var bare = new StyleBoxEmpty();
                bare.ContentMarginTop = bare.ContentMarginBottom = 3;
                t.SetStylebox(state, k, bare);
            }
            t.SetColor("font_color", k, Text);
            t.SetColor("font_hover_color", k, Text);
            t.SetColor("font_pressed_color", k, Text);
            t.SetColor("font_hover_pressed_color", k, Text);
            t.SetColor("font_focus_color", k, Text);
            t.SetConstant("h_separation", k, 10);
        }

        // Popup menus: the glass card, small and calm.
        var menuPanel = Box(Raised(0.98f), Radius + 2, Ink(0.1f), 1);
        menuPanel.ShadowColor = new Color(0, 0, 0, Light ? 0.18f : 0.45f);
        menuPanel.ShadowSize = 16;
        menuPanel.ShadowOffset = new Vector2(0, 6);
        Pad(menuPanel, 6, 6);
        t.SetStylebox("panel", "PopupMenu", menuPanel);
        // Every hover/focus fill uses the ember accent with onAccent ink.
        t.SetStylebox("hover", "PopupMenu", Box(new Color(Gold, 0.9f), 5));
        // Negative grow values pull each end in by 4px, so separators stop short of the card
        // edges.
        var sep = new StyleBoxLine { Color = Ink(0.1f), Thickness = 1, GrowBegin = -4, GrowEnd = -4 };
        t.SetStylebox("separator", "PopupMenu", sep);
        t.SetStylebox("labeled_separator_left", "PopupMenu", sep);
        t.SetStylebox("labeled_separator_right", "PopupMenu", sep);
        t.SetColor("font_color", "PopupMenu", Text);
        t.SetColor("font_hover_color", "PopupMenu", onAccent);
        t.SetColor("font_disabled_color", "PopupMenu", new Color(Muted, 0.7f));
        t.SetColor("font_separator_color", "PopupMenu", Muted);
        t.SetColor("font_accelerator_color", "PopupMenu", Muted);
        t.SetConstant("v_separation", "PopupMenu", 7);
        t.SetConstant("item_start_padding", "PopupMenu", 8);
        t.SetConstant("item_end_padding", "PopupMenu", 10);
        t.SetFontSize("font_size", "PopupMenu", 13);

        // Hairpin scrollbars: kill the native track/arrows, keep a thin rounded thumb.
        foreach (var k in new[] { "VScrollBar", "HScrollBar" })
        {
            // The empty track's 3px margins keep the thumb off the edges. Thumb alpha steps from
            // 0.18 to 0.32 on hover and 0.42 while dragged.
            var track = new StyleBoxEmpty();
            track.ContentMarginTop = track.ContentMarginBottom = 3;
            track.ContentMarginLeft = track.ContentMarginRight = 3;
            t.SetStylebox("scroll", k, track);
            t.SetStylebox("grabber", k, Box(Ink(0.18f), 4));
            t.SetStylebox("grabber_highlight", k, Box(Ink(0.32f), 4));
            t.SetStylebox("grabber_pressed", k, Box(Ink(0.42f), 4));
        }

        // Dropdowns: same box language as every other surface, never native chrome.
        t.SetStylebox("normal", "OptionButton", Pad(Box(Ink(0.07f)), 12, 5));
        t.SetStylebox("hover", "OptionButton", Pad(Box(Ink(0.12f)), 12, 5));
        t.SetStylebox("pressed", "OptionButton", Pad(Box(Ink(0.14f)), 12, 5));
        t.SetStylebox("focus", "OptionButton", new StyleBoxEmpty());
        t.SetColor("font_color", "OptionButton", Text);
        t.SetColor("font_hover_color", "OptionButton", Text);
        t.SetColor("font_pressed_color", "OptionButton", Text);

        // Text fields: same language, gold on focus.
        var field = Pad(Box(Ink(0.07f)), 10, 6);
        t.SetStylebox("normal", "LineEdit", field);
        // The focused field keeps the same 10x6 padding but lowers the fill to 0.05 and adds a 2px
        // Gold border at 70% alpha.
        var focus = Pad(Box(Ink(0.05f), -1, new Color(Gold, 0.7f), 2), 10, 6);
        t.SetStylebox("focus", "LineEdit", focus);
        t.SetColor("font_color", "LineEdit", Text);
        t.SetColor("font_placeholder_color", "LineEdit", new Color(Muted, 0.8f));
        t.SetColor("caret_color", "LineEdit", Gold);
        t.SetColor("selection_color", "LineEdit", new Color(Gold, 0.3f));
        t.SetColor("clear_button_color", "LineEdit", Muted);
        t.SetColor("clear_button_color_pressed", "LineEdit", Text);
        // Tooltips reuse the raised card with a fixed 6px radius and tighter 8x4 padding.
        t.SetStylebox("panel", "TooltipPanel", Pad(Box(Raised(0.98f), 6, Ink(0.1f), 1), 8, 4));
        t.SetColor("font_color", "TooltipLabel", Text);
        t.SetFontSize("font_size", "TooltipLabel", 12);

        // Spacing: native default is 4px, which reads cramped next to this much padding.
        t.SetConstant("separation", "HBoxContainer", 8);
        t.SetConstant("separation", "VBoxContainer", 8);

        // Glass cards: plain PanelContainers light up without per-window plumbing.
        t.SetStylebox("panel", "PanelContainer", GlassBox());
        t.SetConstant("separation", "HSplitContainer", 1);

        // Lists and trees: transparent over glass, ink-tinted selection, quiet hover.
        var clear = new StyleBoxEmpty();
        t.SetStylebox("panel", "ItemList", clear);
        t.SetStylebox("focus", "ItemList", new StyleBoxEmpty());
        t.SetStylebox("selected", "ItemList", Box(Ink(0.1f), 6));
        t.SetStylebox("selected_focus", "ItemList", Box(Ink(0.12f), 6));
        t.SetStylebox("hovered", "ItemList", Box(Ink(0.05f), 6));
        t.SetStylebox("hovered_selected", "ItemList", Box(Ink(0.12f), 6));
        t.SetStylebox("hovered_selected_focus", "ItemList", Box(Ink(0.12f), 6));
        t.SetStylebox("cursor", "ItemList", new StyleBoxEmpty());
        t.SetStylebox("cursor_unfocused", "ItemList", new StyleBoxEmpty());
        t.SetColor("font_color", "ItemList", Text);
        t.SetColor("font_selected_color", "ItemList", Text);
        t.SetColor("font_hovered_color", "ItemList", Text);
        t.SetColor("font_hovered_selected_color", "ItemList", Text);
        t.SetConstant("v_separation", "ItemList", 6);
        t.SetConstant("h_separation", "ItemList", 10);
        t.SetStylebox("panel", "Tree", clear);
        t.SetStylebox("focus", "Tree", new StyleBoxEmpty());
        t.SetStylebox("selected", "Tree", Box(Ink(0.1f), 6));
        t.SetStylebox("selected_focus", "Tree", Box(Ink(0.12f), 6));
        t.SetStylebox("hovered", "Tree", Box(Ink(0.05f), 6));
        t.SetStylebox("cursor", "Tree", new StyleBoxEmpty());
        t.SetStylebox("cursor_unfocused", "Tree", new StyleBoxEmpty());
        t.SetColor("font_color", "Tree", Text);
        t.SetColor("font_selected_color", "Tree", Text);
        // Fully transparent guide and relationship colours hide the tree's connecting lines.
        t.SetColor("guide_color", "Tree", new Color(0, 0, 0, 0));
        t.SetColor("relationship_line_color", "Tree", new Color(0, 0, 0, 0));

        // Tab bars: pill selection, no underline stripes.
        t.SetStylebox("tab_selected", "TabBar", Pad(Box(Ink(0.14f), 6), 12, 4));
        t.SetStylebox("tab_unselected", "TabBar", Pad(Box(new Color(0, 0, 0, 0), 6), 12, 4));
        t.SetStylebox("tab_hovered", "TabBar", Pad(Box(Ink(0.07f), 6), 12, 4));
        t.SetStylebox("tab_focus", "TabBar", new StyleBoxEmpty());
        t.SetColor("font_selected_color", "TabBar", Text);
        t.SetColor("font_unselected_color", "TabBar", Muted);
        t.SetColor("font_hovered_color", "TabBar", Text);
        // The theme is cached only after it is fully built.
        _theme = t;
        return t;
    }

    /// <summary>An anti-aliased dot with a soft halo, for status lights and dots.</summary>
    public static ImageTexture Dot(int diameter, Color color)
    {
        // Drawn at twice the size and shown at diameter, which smooths the edges. For diameter 10:
        // px is 20 and c is 10. The core is opaque out to d=7 and fades to 0 by d=8. The halo,
        // 0.35 × (1 − (d−4)/6), is about 0.06 at d=9 and reaches 0 at the image edge.
        var px = diameter * 2;
        var img = Image.CreateEmpty(px, px, false, Image.Format.Rgba8);
        float c = px * 0.5f;
        for (var y = 0; y < px; y++)
        {
            for (var x = 0; x < px; x++)
            {
                // Distances are measured from pixel centres, hence the 0.5 offsets.
                float d = new Vector2(x + 0.5f - c, y + 0.5f - c).Length();
                float core = Mathf.Clamp(c - 2f - d, 0, 1);
                float halo = Mathf.Clamp(1f - (d - c + 6f) / 6f, 0, 1) * 0.35f;
                // The alpha argument replaces the given colour's own alpha. The halo is scaled by
                // (1 − core), so it only shows where the core has faded.
                img.SetPixel(x, y, new Color(color, Mathf.Max(core, halo * (1 - core))));
            }
        }
        var tex = ImageTexture.CreateFromImage(img);
        tex.SetSizeOverride(new Vector2I(diameter, diameter));
        return tex;
    }

    /// <summary>A small lit knob for slider grabbers: a light disc over a soft drop shadow.</summary>
    public static ImageTexture Knob(int diameter)
    {
        // The radius in the 2x image equals the requested diameter, so the disc displays at that
        // diameter. For diameter 14: px is 40, r is 14 and c is 20, shown as 20x20 with a 3px
        // margin for the shadow.
        var px = (diameter + 6) * 2;
        var img = Image.CreateEmpty(px, px, false, Image.Format.Rgba8);
        float c = px * 0.5f, r = diameter;
        for (var y = 0; y < px; y++)
        {
            for (var x = 0; x < px; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                float dist = p.DistanceTo(new Vector2(c, c));
                float inside = Mathf.Clamp(r - dist, 0, 1);               // 1px anti-aliased edge
                // The shadow circle sits 2px below centre. For r=14 its strength is 0.3 out to
                // d=10 and fades to 0 at d=17, so it peeks out mostly under the disc.
                float d = p.DistanceTo(new Vector2(c, c + 2));
                float shadow = Mathf.Clamp(1f - (d - r + 4f) / 7f, 0, 1) * 0.3f;
                // Multiplying by (1 − inside) confines the shadow to outside the disc; blending
                // then lays the disc over it.
                var shade = new Color(0, 0, 0, shadow * (1 - inside));
                img.SetPixel(x, y, shade.Blend(new Color(KnobColor, inside)));
            }
        }
        var tex = ImageTexture.CreateFromImage(img);
        tex.SetSizeOverride(new Vector2I(px / 2, px / 2));
        return tex;
    }

    /// <summary>Soft circular light: opaque-white core, feathered edge with alpha only. For wash layers (radial glows), never button chrome.</summary>
    public static GradientTexture2D GlowTexture(int diameter)
    {
        var g = new Gradient();
        // A new Gradient starts with two points, at offsets 0 and 1. They are recoloured by index
        // before AddPoint runs, because inserted points would shift the indices.
        g.SetColor(0, new Color(1, 1, 1, 1));
        g.SetColor(1, new Color(1, 1, 1, 0));
        // Alpha falls from 1 at the centre to 0.55 at 0.18 and 0.14 at 0.45, then to 0 at the
        // edge. That edge is reached at half the width, so the corners stay transparent.
        g.AddPoint(0.18f, new Color(1, 1, 1, 0.55f));
        g.AddPoint(0.45f, new Color(1, 1, 1, 0.14f));
        return new GradientTexture2D
        {
            Gradient = g,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f),
            Width = diameter,
            Height = diameter,
        };
    }

    public static ImageTexture Pill(bool on)
    {
        var w = 76;
        var h = 44;
        var img = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
        // The off fill carries its own 0.2 alpha, and the track multiplies by fill.A so that alpha
        // is kept.
        var fill = on ? Gold : Ink(0.2f);
        // The knob's centre coincides with one end cap's centre: x=54 when on, x=22 when off.
        float knobX = on ? w - h * 0.5f : h * 0.5f;
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                // Clamping x onto the segment from 22 to 54 turns the distance into a capsule
                // shape. The track radius is 22 − 1 = 21 and the knob radius is 22 − 5 = 17,
                // leaving a 4px ring of track colour around the knob.
                float cx = Mathf.Clamp(p.X, h * 0.5f, w - h * 0.5f);
                float track = p.DistanceTo(new Vector2(cx, h * 0.5f)) - h * 0.5f + 1;
                float knob = p.DistanceTo(new Vector2(knobX, h * 0.5f)) - h * 0.5f + 5;
                var c = new Color(fill, fill.A * Mathf.Clamp(-track, 0, 1));           // anti-aliased track
                float k = Mathf.Clamp(-knob, 0, 1);                                   // anti-aliased knob lays over it
                // Where the knob coverage is 0, the track pixel is left as it is.
                if (k > 0)
                {
                    c = c.Blend(new Color(KnobColor, k));
                }
                img.SetPixel(x, y, c);
            }
        }
        var tex = ImageTexture.CreateFromImage(img);
        tex.SetSizeOverride(new Vector2I(w / 2, h / 2)); // 2x sprite: crisp edges at the 38x22 logical size
        return tex;
    }
}
