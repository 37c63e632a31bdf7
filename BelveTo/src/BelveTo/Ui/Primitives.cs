/*
 * Supplies the shared look for the portal's screens: a per-app colour set, a themed
 * glyph-and-label button and a side-rail destination button. `Tint.Of` reads an app's catalogue
 * colours, and `Button` derives a face from them that is bright enough to read. `Btn` sets all its
 * state boxes, fonts and focus ring once in its constructor, then paints its optional glyph in
 * `_Draw` over those states. `RailButton` replaces its state boxes with empty ones and draws
 * everything itself. That drawing is the selection pill, glyph, settle ring, label and count
 * badge, and it is redrawn only when one of its setters sees a real change.
 */
using System;
using Godot;
using NorreDex.Chrome;
using static NorreDex.Chrome.Glyphs;
using NorreDex.Ui;
using BelveTo.Core;

namespace BelveTo.Ui;

/// <summary>The app surface's colour identity: the first three of the app's catalogue colours, each falling back to the hub's own.</summary>
public readonly record struct Tint(Color Deep, Color Main, Color Light)
{
    /// <summary>
    /// Fallback palette, used wherever an app supplies no usable colour.
    /// </summary>
    public static readonly Tint Hub = new(new Color(0.085f, 0.05f, 0.21f), new Color(0.5f, 0.36f, 0.95f), new Color(0.95f, 0.7f, 0.45f));

    public static Tint Of(CatalogApp a)
    {
        // A slot takes the app's colour only when the app exists, has that many entries and the
        // entry parses as HTML; otherwise it takes the hub's. An app with one valid colour gets
        // its own Deep but the hub's Main and Light.
        Color At(int i, Color other) => a is not null && a.Colors.Count > i && Color.HtmlIsValid(a.Colors[i])
            ? Color.FromHtml(a.Colors[i])
            : other;

        return new(At(0, Hub.Deep), At(1, Hub.Main), At(2, Hub.Light));
    }

    /// <summary>Button face: the light colour tinted toward the main one, lifted until it is bright enough.</summary>
    public Color Button
    {
        get
        {
            // Start 15% of the way from Light toward Main.
            var c = Light.Lerp(Main, 0.15f);
            // Each pass moves 12% closer to white until luminance reaches 0.62. The 12-pass cap
            // bounds the loop, leaving at worst about 0.88^12 ≈ 22% of the original distance to
            // white.
            for (int i = 0; i < 12 && c.Luminance < 0.62f; i++) c = c.Lerp(Colors.White, 0.12f);
            return c;
        }
    }

    /// <summary>A stable 0..1 from any string (app id): the jacket's gradient orientation and cell picks, constant across rebuilds.</summary>
    public static float Seed(string id)
    {
        // FNV-1a over the UTF-16 chars; uint arithmetic wraps, so the product never throws. A null
        // id throws at the foreach.
        uint h = 2166136261;
        foreach (char c in id) h = (h ^ c) * 16777619;
        // Folds the hash into 1000 steps, giving 0.000 to 0.999.
        return (h % 1000) / 1000f;
    }
}

/// <summary>Glyph-and-label button in the one house look: themed rounded states, the shared focus ring, pointer cursor. Icons ride on top of the states.</summary>
public partial class Btn : Button
{
    public G? Glyph;
    public float IconSize = 16f;
    /// <summary>
    /// Only `_bare` is read after construction, by `_Draw` for the glyph colour.
    /// </summary>
    readonly bool _bare, _accent, _danger;
    /// <summary>The one ink of label and glyph: dark on an accent fill, the interface text elsewhere.</summary>
    Color Words { get; }

    public Btn() : this("") { }

    public Btn(string text, G? glyph = null, Action pressed = null, bool toggle = false,
               bool accent = false, string tip = "", int height = 36, bool bare = false, bool danger = false)
    {
        Text = text; Glyph = glyph; ToggleMode = toggle; TooltipText = tip;
        _bare = bare; _accent = accent; _danger = danger;
        Words = accent ? UiLook.OnAccent : UiLook.Text;
        AccessibilityName = text.Length > 0 ? text : tip;
        FocusMode = FocusModeEnum.All;
        // Icon-only buttons are square (height × height); labelled ones get their width from
        // content and margins.
        CustomMinimumSize = new Vector2(text.Length == 0 ? height : 0, height);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        if (pressed != null) Pressed += pressed;

        // A corner radius just under half the height makes a pill: 36 gives 17.
        int r = height / 2 - 1;
        var warm = danger ? Look.Red : Look.Accent;
        void Style(string state, Color c, Color? rim = null)
        {
            var b = UiLook.Box(c, r, rim, rim.HasValue ? 1 : 0);
            // 38 leaves room for the glyph that `_Draw` centres at x = 22.
            b.ContentMarginLeft = text.Length == 0 ? 0 : glyph.HasValue ? 38 : 17; // icon-only: centered on its own
            b.ContentMarginRight = text.Length == 0 ? 0 : 17;
            b.ContentMarginTop = b.ContentMarginBottom = 2;
            AddThemeStyleboxOverride(state, b);
        }
        Style("normal", accent ? warm : bare ? Colors.Transparent : UiLook.Ink(0.08f));
        Style("hover", accent ? warm.Lightened(.15f) : UiLook.Ink(0.15f));
        // Plain buttons show pressed as a faint accent fill with an accent rim; accent buttons
        // just darken.
        Style("pressed", accent ? warm.Darkened(.12f) : new Color(Look.Accent, .18f), accent ? null : new Color(Look.Accent, .5f));
        Style("hover_pressed", accent ? warm.Darkened(.08f) : new Color(Look.Accent, .24f), accent ? null : new Color(Look.Accent, .6f));
        Style("disabled", UiLook.Ink(0.04f));
        AddThemeStyleboxOverride("focus", Look.Focus(r + 2));
        // Every text state shares one colour, so only the boxes and glyph signal state.
        foreach (var f in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color", "font_hover_pressed_color" })
            AddThemeColorOverride(f, Words);
        AddThemeFontOverride("font", UiLook.Body(accent ? 650 : 550));
        AddThemeFontSizeOverride("font_size", 13);
    }

    public override void _Draw()
    {
        if (Glyph is not G g) return;
        // Glyph centre is the middle for icon-only buttons, else x = 22 to sit in the left margin.
        var center = new Vector2(Text.Length == 0 ? Size.X / 2 : 22, Size.Y / 2).Round();
        // Priority: disabled dims, a toggled-on button turns accent, a bare button stays muted
        // until hovered.
        Glyphs.Draw(this, g, center, IconSize,
            Disabled ? new Color(UiLook.Muted, 0.4f)
            : ToggleMode && ButtonPressed ? Look.Accent
            : _bare && !IsHovered() ? UiLook.Muted : Words, 1.5f);
    }
}

/// <summary>A rail destination: one glyph with its name under it; a pill marks the open place, and a badge beside the glyph carries a count.</summary>
public partial class RailButton : Godot.Button
{
    readonly G _glyph;
    readonly string _name;
    /// <summary>
    /// `_ring` of -1 means hidden.
    /// </summary>
    bool _sel; string _badge = ""; float _ring = -1;
    /// <summary>
    /// Setters skip the redraw when nothing changes; `Ring` ignores moves under 0.004.
    /// </summary>
    public bool Selected { get => _sel; set { if (_sel == value) return; _sel = value; QueueRedraw(); } }
    public string Badge { set { if (_badge == value) return; _badge = value; QueueRedraw(); } }
    /// <summary>The place's settle 0..1, drawn as an arc around the glyph; -1 hides it.</summary>
    public float Ring { set { if (Math.Abs(_ring - value) < 0.004f) return; _ring = value; QueueRedraw(); } }
    public RailButton() : this(G.Door, "") { }
    public RailButton(G glyph, string name)
    {
        _glyph = glyph; _name = name;
        AccessibilityName = name;
        CustomMinimumSize = new Vector2(72, 62);
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // Empty boxes leave all painting to `_Draw`.
        foreach (var s in new[] { "normal", "hover", "pressed", "hover_pressed" }) AddThemeStyleboxOverride(s, new StyleBoxEmpty());
        AddThemeStyleboxOverride("focus", Look.Focus(14));
        // The hover pill depends on `IsHovered`, so entering or leaving must trigger a redraw.
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
    }

    public override void _Draw()
    {
        if (_sel || IsHovered()) // a pill behind the selected or hovered place
            Glyphs.Rounded(this, new Rect2(Vector2.Zero, Size), _sel ? new Color(Look.Accent, .14f) : UiLook.Ink(.06f), 14);
        var c = _sel ? Look.Accent : new Color(UiLook.Text, .8f);
        var center = new Vector2(Size.X / 2, 25);
        Glyphs.Draw(this, _glyph, center, 20f, c, 1.5f);
        if (_ring >= 0)
        {
            DrawArc(center, 17, 0, Mathf.Tau, 40, UiLook.Ink(.12f), 2, true); // the place's own settle: a quiet track round the glyph…
            // The sweep starts at the top and runs clockwise by `_ring` of a turn; 0.25 ends at
            // three o'clock.
            if (_ring > 0.01f) DrawArc(center, 17, -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * _ring, 40, Look.Accent, 2, true); // …and the warm sweep that fills it
        }
        DrawString(UiLook.Body(_sel ? 600 : 500), new Vector2(0, 54), _name, HorizontalAlignment.Center, Size.X, 11, _sel ? UiLook.Text : UiLook.Muted);
        if (_badge.Length == 0) return;
        var f = UiLook.Body(700);
        // Width is text width plus 10, never under 17, so a single digit stays round.
        float w = Math.Max(17, f.GetStringSize(_badge, HorizontalAlignment.Left, -1, 10).X + 10);
        // The badge starts 7 px right of the glyph centre and 6 px from the top.
        var pill = new Rect2(Size.X / 2 + 7, 6, w, 17);
        Glyphs.Rounded(this, pill, Look.Accent, 8.4f); // the count sits at the glyph's top corner
        DrawString(f, new Vector2(pill.Position.X, pill.Position.Y + 12.4f), _badge, HorizontalAlignment.Center, w, 10, UiLook.OnAccent);
    }
}
