/*
 * Draws its symbol with vector lines in _Draw instead of icons. The constructor sets size and flat
 * style, then calls Restyle to install stylebox overrides built by UiLook.Box, and subscribes
 * Restyle to UiLook.Changed while the node is in the tree. Hover changes and RestoredGlyph only
 * queue a redraw, so _Draw reads hover state, UiLook.Text and UiLook.Pixel afresh on each paint.
 */
using Godot;

namespace NorreDex.Ui;

/// <summary>
/// Minimise / maximise / close caption buttons, drawn as tiny vector glyphs so the Looks colour
/// them and the scaling stays crisp.
/// </summary>
public partial class WindowButton : Button
{
    public enum Kind { Minimise, Maximise, Close, Shade }

    public Kind ButtonKind { get; }

    private bool _restored;

    public bool RestoredGlyph
    {
        get => _restored;
        // Setting the field alone would not repaint; only the Maximise symbol reads it.
        set { _restored = value; QueueRedraw(); }
    }

    /// <summary>
    /// Side in pixels of the symbol's square; r is half of it, so 9 gives r = (4.5, 4.5).
    /// </summary>
    public float GlyphSize = 9f;

    /// <summary>
    /// Defaults to a Close button at 28x22.
    /// </summary>
    public WindowButton() : this(Kind.Close) { }

    public WindowButton(Kind kind, int width = 28, int height = 22)
    {
        ButtonKind = kind;
        Flat = true;
        FocusMode = FocusModeEnum.None;
        CustomMinimumSize = new Vector2(width, height);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseDefaultCursorShape = CursorShape.Arrow;
        Restyle();

        TooltipText = kind switch
        {
            Kind.Minimise => "Minimise",
            Kind.Maximise => "Maximise",
            Kind.Shade => "Shade (double-click the bar)",
            _ => "Close"
        };
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
        // Look changes restyle the button only while it is in the tree; coming back catches up.
        TreeEntered += () => { UiLook.Changed += Restyle; Restyle(); };
        TreeExiting += () => UiLook.Changed -= Restyle;
    }

    private void Restyle()
    {
        var danger = ButtonKind == Kind.Close;
        var hover = danger ? new Color(0.86f, 0.22f, 0.26f, 0.9f) : new Color(1, 1, 1, 0.10f);
        var press = danger ? new Color(0.7f, 0.16f, 0.2f, 0.95f) : new Color(1, 1, 1, 0.16f);
        AddThemeStyleboxOverride("normal", UiLook.Box(new Color(0, 0, 0, 0), 6));
        AddThemeStyleboxOverride("hover", UiLook.Box(hover, 6));
        AddThemeStyleboxOverride("pressed", UiLook.Box(press, 6));
        AddThemeStyleboxOverride("hover_pressed", UiLook.Box(press, 6));
        AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Only the close button turns its symbol white while hovered.
        var color = IsHovered() && ButtonKind == Kind.Close ? Colors.White : UiLook.Text;
        // Rounding keeps the centre on whole pixels; a 28x22 button gives c = (14, 11).
        Vector2 c = (Size / 2f).Round(), r = new(GlyphSize / 2f, GlyphSize / 2f);
        const float w = 1.2f;
        // Pixel look turns antialiasing off so lines stay hard-edged.
        bool aa = !UiLook.Pixel;
        switch (ButtonKind)
        {
            case Kind.Minimise:
                DrawLine(c + new Vector2(-r.X, 0.5f), c + new Vector2(r.X, 0.5f), color, w, aa);
                break;
            case Kind.Shade:
                // A bar above centre, then a chevron whose arms meet just above the centre.
                DrawLine(c + new Vector2(-r.X, -r.Y * 0.4f), c + new Vector2(r.X, -r.Y * 0.4f), color, w, aa);
                DrawLine(c + new Vector2(-r.X * 0.5f, r.Y * 0.35f), c + new Vector2(0, -0.1f), color, w - 0.1f, aa);
                DrawLine(c + new Vector2(r.X * 0.5f, r.Y * 0.35f), c + new Vector2(0, -0.1f), color, w - 0.1f, aa);
                break;
            case Kind.Maximise:
                // Two overlapping squares: the front one, side GlyphSize - 2 (7 at 9), sits 2 lower,
                // and the polyline traces the back square's top and right edges, shifted 2 up and
                // right.
                if (_restored)
                {
                    float s = GlyphSize - 2f;
                    DrawRect(new Rect2(c + new Vector2(-r.X, -r.Y + 2), new Vector2(s, s)), color, false, w, aa);
                    DrawPolyline(new[]
                    {
                        c + new Vector2(-r.X + 2, -r.Y + 2), c + new Vector2(-r.X + 2, -r.Y),
                        c + new Vector2(r.X, -r.Y), c + new Vector2(r.X, r.Y - 2), c + new Vector2(r.X - 2, r.Y - 2)
                    }, color, w, aa);
                }
                else
                {
                    DrawRect(new Rect2(c - r, new Vector2(GlyphSize, GlyphSize)), color, false, w, aa);
                }
                break;
            default:
                // Close, and any other kind, draws a slightly thicker X across the whole square.
                DrawLine(c + new Vector2(-r.X, -r.Y), c + new Vector2(r.X, r.Y), color, w + 0.1f, aa);
                DrawLine(c + new Vector2(r.X, -r.Y), c + new Vector2(-r.X, r.Y), color, w + 0.1f, aa);
                break;
        }
    }
}
