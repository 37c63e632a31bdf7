/*
 * Lays cards in a horizontal row inside a clipping control and slides that row sideways by a
 * negative offset. Wheel input, the edge buttons and a card gaining focus all call Move, which
 * clamps a target offset between Least and 0. _Process eases the drawn offset toward the target.
 * Place positions the row and shows each edge button only while there is travel left that way. Fit
 * reruns when the row or the strip changes size, so the height and travel limits follow the
 * content.
 */
using System;
using Godot;
using NorreDex.Chrome;
using NorreDex.Ui;
using static NorreDex.Chrome.Glyphs;

namespace BelveTo.Ui;

/// A lane of cards dealt in a row that never wraps, with a glyph at either edge to
/// page by most of a width when there is more that way. A sideways wheel, or the
/// vertical wheel with shift held, goes sideways; so do the glyphs at the edges, for
/// the user who thinks in buttons, and a card taking focus slides into view.
#pragma warning disable IDE1006
public partial class Strip : Control
{
    sealed partial class Chevron : Button
    {
        /// <summary>
        /// The glyph this button draws in _Draw.
        /// </summary>
        readonly G _g;

        public Chevron()
        {
        }

        public Chevron(G g, string tip)
        {
            _g = g;
            TooltipText = AccessibilityName = tip;
            // 44 pixels across holds the 23-pixel shadow circle drawn around the center.
            CustomMinimumSize = Size = new Vector2(44, 44);
            FocusMode = FocusModeEnum.None; // the cards take focus, not this
            MouseDefaultCursorShape = CursorShape.PointingHand;
            // Every state's box is emptied so the circles painted in _Draw are the button's only
            // look.
            foreach (string s in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
                AddThemeStyleboxOverride(s, new StyleBoxEmpty());
            // The tint depends on IsHovered, so entering or leaving the button must trigger a
            // redraw.
            MouseEntered += QueueRedraw;
            MouseExited += QueueRedraw;
        }

        public override void _Draw()
        {
            // a shadow behind, the ground tinted with ink on top, a quiet lift under
            // the cursor, and the glyph over it all
            DrawCircle(Size / 2, 23, new Color(0, 0, 0, .3f));
            DrawCircle(Size / 2, 21.5f, Look.Ground.Lerp(UiLook.InkColor, IsHovered() ? .26f : .14f));
            Glyphs.Draw(this, _g, Size / 2, 18, UiLook.Text, 1.8f);
        }
    }
    /// <summary>
    /// _row holds the cards; it ignores the mouse so clicks reach the cards and the wheel reaches
    /// the strip.
    /// </summary>
    readonly HBoxContainer _row;
    readonly Chevron _back, _forward;
    readonly float _left, _right;
    /// <summary>
    /// Row offsets in pixels, always between Least and 0: _at is what is drawn, _to is where the
    /// row is headed.
    /// </summary>
    float _at, _to;

    /// <summary>Skip the motion: jump straight to where a move lands.</summary>
    public bool Still;

    /// <summary>
    /// No edge margins and a 10-pixel gap between cards.
    /// </summary>
    public Strip() : this(0, 0, 10)
    {
    }

    /// <param name="left">Pixels kept clear at the left edge, where the back glyph sits.</param>
    /// <param name="right">Pixels kept clear at the right edge, where the forward glyph sits.</param>
    public Strip(float left, float right, int gap)
    {
        _left = left;
        _right = right;
        ClipContents = true; // what slides past an edge clips at that edge
        MouseFilter = MouseFilterEnum.Pass; // wheel comes here, taps fall through
        SizeFlagsHorizontal = SizeFlags.ExpandFill; // take the full width the box gives
        _row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _row.AddThemeConstantOverride("separation", gap);
        AddChild(_row);
        // Adding a card or resizing the strip changes both the height and the travel range, so
        // either one refits.
        _row.MinimumSizeChanged += Fit;
        Resized += Fit;
        _back = Way(G.Back, -1);
        _forward = Way(G.Forward, 1);
    }

    // a glyph button at one edge, hidden until there is more that way
    Chevron Way(G g, int way)
    {
        var b = new Chevron(g, way < 0 ? "Back" : "More") { Visible = false };

        // most of a view at a time, never less than 220 pixels
        b.Pressed += () => Move(_to - way * Math.Max(220f, (Size.X - _left - _right) * .8f));
        AddChild(b);

        return b;
    }

    public void Add(Control card)
    {
        _row.AddChild(card);

        // step with the keys: a focused card drags into view
        card.FocusEntered += () => Show(card);
    }

    void Show(Control c)
    {
        // The card's left edge in strip space once the row reaches its target. Example: a card at
        // 900, 200 wide, in a 1000-wide strip with no margins overflows by 100, so the target
        // becomes -100.
        float at = c.Position.X + _to + _left;
        float w = c.Size.X;

        if (at < _left) Move(_to + _left - at);
        else if (at + w > Size.X - _right) Move(_to - (at + w - Size.X + _right));
    }

    /// <summary>
    /// The negative of how far the row overflows the clear width: a 1500-wide row in 920 gives
    /// -580, and a row that fits gives 0, so there is no travel.
    /// </summary>
    float Least => Math.Min(0, Size.X - _left - _right - _row.GetCombinedMinimumSize().X);

    void Move(float to)
    {
        _to = Math.Clamp(to, Least, 0);
        // With Still set the drawn offset jumps to the target, so _Process has nothing left to
        // ease.
        if (Still) _at = _to;
        Place();
    }

    // size the strip to the row with room above and below for the glyph pair
    void Fit()
    {
        Vector2 m = _row.GetCombinedMinimumSize();
        // 26 pixels above the row, where Place puts it, and 26 below.
        CustomMinimumSize = new Vector2(0, m.Y + 52);
        _row.Size = m;
        // Re-clamps the current target against the new Least, so a shrinking row cannot leave the
        // strip scrolled past its end.
        Move(_to);
    }

    // the row sits on whole pixels while the glyphs show by where it is headed
    void Place()
    {
        _row.Position = new Vector2(MathF.Round(_left + _at), 26);
        // The one-pixel margins keep a glyph hidden while the target is within a pixel of an end.
        _back.Visible = _to < -1; // nothing lies past the start
        _forward.Visible = _to > Least + 1;

        // the glyphs center on the cards' arch
        float cy = 26 + PortalCard.DoorH / 2 - 22;
        _back.Position = new Vector2(_left - 22, cy);
        _forward.Position = new Vector2(Size.X - _right - 22, cy);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true } b) return;

        int dir = 0;
        switch (b.ButtonIndex)
        {
            // A positive direction raises the offset toward 0, bringing earlier cards back in;
            // each notch moves 160 pixels.
            case MouseButton.WheelLeft: dir = 1; break;
            case MouseButton.WheelRight: dir = -1; break;
            // the vertical wheel steps the lane only with shift held; without it the
            // press passes on
            case MouseButton.WheelUp:
                if (b.ShiftPressed) dir = 1;
                break;
            case MouseButton.WheelDown:
                if (b.ShiftPressed) dir = -1;

                break;
        }

        if (dir != 0) { Move(_to + dir * 160); AcceptEvent(); }
    }

    public override void _Process(double dt)
    {
        // Exact equality works because the snap below sets _at to _to.
        if (_at == _to) return;
        // The same frame-rate-independent easing as SmoothScroll at rate 11, snapping within .6
        // pixels.
        _at = Math.Abs(_to - _at) < .6f ? _to : _at + (_to - _at) * (1 - MathF.Exp(-Math.Min((float)dt, .05f) * 11));
        Place();
    }
}
#pragma warning restore IDE1006, SA1207, SA1401, SA1508
