/*
 * Eases the vertical scroll of a ScrollContainer toward a target instead of jumping there. Wheel
 * ticks in _GuiInput feed GlideBy, which adds to any pending target, and GlideTo clamps that
 * target to the travel range. _Process then moves the eased position toward the target each frame.
 * A target of -1 means no glide is running, and a press on the scrollbar or any outside scroll
 * resets it to that.
 */
using System;
using Godot;

namespace BelveTo.Ui;

/// <summary>
/// A <see cref="ScrollContainer"/> whose wheel and trackpad scrolling <b>glides</b>
/// instead of jumping to where it landed, eased over a few frames. One curve for all
/// of it, so the surface feels as of one mind.
/// </summary>
#pragma warning disable CA1001, IDE1006, SA1401
public partial class SmoothScroll : ScrollContainer
{
    /// <summary>
    /// _at is the eased position kept as a double so sub-pixel progress survives between frames;
    /// _to is the target, or -1 when idle.
    /// </summary>
    double _at, _to = -1;

    /// <summary>Skip the glide: jump straight to where a scroll lands.</summary>
    public bool Still;

    public SmoothScroll()
    {
        // fill the size the parent gives it, full width, no horizontal travel
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        HorizontalScrollMode = ScrollMode.Disabled;
        FollowFocus = true;

        // a press taken ON the rail is the user overriding the glide: they want that
        // spot, not a trip to it. The drag itself arrives as a value change and skips
        // the glide the same way (only the mouse buttons are set up to glide)
        GetVScrollBar().GuiInput += _ => _to = -1;
    }

    /// <summary>How far the content can travel: bottom edge of the last row past the
    /// bottom of the viewport (the same line Godot's own scrolling stops at).</summary>
    double Most => Math.Max(0, GetVScrollBar().MaxValue - GetVScrollBar().Page);

    public void GlideTo(double y)
    {
        // A fresh glide starts from where the surface really is, not from a stale eased value.
        if (_to < 0) _at = ScrollVertical;
        _to = Math.Clamp(y, 0, Most);
        if (Still) { ScrollVertical = (int)_to; _to = -1; }
    }

    /// <summary>
    /// Ticks during a glide stack on the pending target: three quick ticks down from 0 aim at 390,
    /// not 130.
    /// </summary>
    public void GlideBy(double by) => GlideTo((_to < 0 ? ScrollVertical : _to) + by);

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true, ShiftPressed: false } b
            && b.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
        {
            // a fixed step per tick, scaled by the event's factor so a trackpad's
            // stream follows the stroke, with a floor so slow motion still moves.
            // Shift is left for Godot, which reads it as horizontal travel
            GlideBy((b.ButtonIndex == MouseButton.WheelDown ? 1 : -1) * 130 * Math.Max(.2f, b.Factor));
            AcceptEvent();
        }
    }

    public override void _Process(double dt)
    {
        if (_to < 0) return;

        // a glide is all alone, so a scroll this tick that is not ours is the surface
        // escaping for its own reason: hand the rest to it and touch the reading no
        // more
        if (Math.Abs(ScrollVertical - Math.Round(_at)) > 1.5)
        {
            _to = -1;

            return;
        }

        // Closes a fixed fraction of the gap per second regardless of frame rate: at 60 fps about
        // 21% per frame, and dt is capped so a stalled frame closes at most about half.
        _at += (_to - _at) * (1 - Math.Exp(-Math.Min(dt, .05) * 14));
        // Within .6 pixels the glide snaps onto the target and stops, so it ends rather than
        // creeping forever.
        if (Math.Abs(_to - _at) < .6) { _at = _to; _to = -1; }
        ScrollVertical = (int)Math.Round(_at);
    }
}
