/*
 * Builds an app's main action button that draws itself, takes its label and enabled state from the
 * app's current offer, and runs the app's action for that catalogue entry when pressed. Refresh
 * reads the offer again and returns early when it is unchanged. The width follows the offer's
 * text, so only a new label forces a minimum-size recalculation.
 */
using Godot;
using BelveTo.Core;
using NorreDex.Chrome;
using NorreDex.Ui;

namespace BelveTo.Ui;

/// <summary>An app's one obvious action: the shape says "this app"; its words say what happens if pressed.</summary>
public partial class MainBtn : Button
{
    private readonly App _app;
    private readonly CatalogApp _a;
    private readonly Color _fill;
    private readonly int _fontSize;
    private App.Offer _offer;

    public MainBtn() { }

    public MainBtn(App app, CatalogApp a, bool large = false)
    {
        _app = app; _a = a;
        _fontSize = large ? 16 : 13;
        _fill = Tint.Of(a).Button;
        CustomMinimumSize = new Vector2(large ? 190 : 0, large ? 52 : 36);
        FocusMode = FocusModeEnum.All;

        // Hand-drawn, so every Button StyleBox a theme would supply is zeroed.
        foreach (var n in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            AddThemeStyleboxOverride(n, new StyleBoxEmpty());
        // Focus ring radius is half the height plus one: 19 for the default 36-pixel button.
        AddThemeStyleboxOverride("focus", Look.Focus((int)CustomMinimumSize.Y / 2 + 1));

        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
        Pressed += () => _app.Do(_a);
        Refresh();
    }

    /// <summary>Its own width: the words it carries, not a shared cell's.</summary>
    public override Vector2 _GetMinimumSize()
    {
        // Text width plus padding of 5.2 font sizes, 67.6 pixels at size 13; height 0 leaves the
        // height to CustomMinimumSize.
        float w = UiLook.Body(650).GetStringSize(_offer.Text ?? "", HorizontalAlignment.Left, -1, _fontSize).X + _fontSize * 5.2f;
        return new Vector2(w, 0);
    }

    public override void _Draw()
    {
        // A pill in the app's own face, brighter under the pointer; with nothing to press it goes
        // quiet like a disabled Btn.
        float r = Size.Y / 2;
        Glyphs.Rounded(this, new Rect2(Vector2.Zero, Size), Disabled ? UiLook.Ink(0.06f) : IsHovered() ? _fill.Lightened(0.12f) : _fill, r);
        var ink = Disabled ? UiLook.Muted : UiLook.OnAccent;
        // A running job's share is a slim bar along the bottom, between the rounded ends.
        if (_offer.Share >= 0)
        {
            var track = new Rect2(r, Size.Y - 7, Size.X - 2 * r, 3);
            Glyphs.Rounded(this, track, new Color(ink, 0.18f), 1.5f);
            Glyphs.Rounded(this, new Rect2(track.Position, new Vector2(track.Size.X * Mathf.Clamp(_offer.Share, 0, 1), 3)), ink, 1.5f);
        }
        // Glyph and words are centred together; the glyph takes 1.5 font sizes before the words.
        var font = UiLook.Body(650);
        string text = _offer.Text ?? "";
        float w = font.GetStringSize(text, HorizontalAlignment.Left, -1, _fontSize).X + _fontSize * 1.5f;
        float x = (Size.X - w) / 2;
        Glyphs.Draw(this, _offer.Glyph, new Vector2(x + _fontSize * 0.5f, r), _fontSize * 1.15f, ink, 1.5f);
        DrawString(font, new Vector2(x + _fontSize * 1.5f, r + _fontSize * 0.36f), text, HorizontalAlignment.Left, -1, _fontSize, ink);
    }

    public void Refresh()
    {
        var o = _app.Main(_a);
        if (o == _offer) return;
        bool relabel = o.Text != _offer.Text;
        _offer = o;
        Disabled = !o.Enabled;
        AccessibilityName = o.Text + ", " + _a.Name;
        MouseDefaultCursorShape = o.Enabled ? CursorShape.PointingHand : CursorShape.Arrow;
        if (relabel) UpdateMinimumSize();
        QueueRedraw();
    }
}
