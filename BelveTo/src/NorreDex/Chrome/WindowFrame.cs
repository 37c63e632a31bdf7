/*
 * Turns a borderless, translucent Godot window into a movable, resizable window with its own
 * caption buttons, drag strip, edge grips and a maximise mode that follows the monitor.
 * WindowFrame fills its parent and ignores the mouse itself, so only its caption buttons, resize
 * edges and the strip from MakeDragStrip catch clicks. Dragging and edge resizing are handed to
 * the window manager through Window.StartDrag and StartResize. SetMaximised is the single path for
 * changing the Maximised state. It stores the rectangle to come back to, moves the window through
 * Apply and then swaps the button glyph, tooltip and edge visibility to match.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace NorreDex.Chrome;

/// Resize edges, a maximise-that-follows-the-monitor, drag strip and caption buttons for a borderless
/// translucent window that has to stay completely free of OS decorations. Moving and resizing are handed to the WM.
public partial class WindowFrame : Control
{
    /// <summary>
    /// Set only by SetMaximised, after the window has been moved.
    /// </summary>
    public bool Maximised { get; private set; }
    public event Action<bool>? MaximisedChanged;

    /// <summary>
    /// Read only when MakeDragStrip builds a strip, so changing it later leaves existing strips at
    /// their old height.
    /// </summary>
    public int DragHeight = 46;

    private readonly GlyphButton _max;
    /// <summary>
    /// Window geometry from before maximising, or a value given to SetRestoreRect;
    /// SetMaximised(false) goes back to it.
    /// </summary>
    private Rect2I _restoreRect;
    public readonly HBoxContainer Caption;
    /// <summary>
    /// When null, the close button quits the whole scene tree instead.
    /// </summary>
    public Action? CloseRequested;
    /// <summary>
    /// Counts Apply calls so that delayed re-settles from an older call can recognise they are
    /// stale and do nothing.
    /// </summary>
    private int _applyId;
    /// <summary>
    /// The resize grips, kept so SetMaximised can hide them while maximised.
    /// </summary>
    private readonly List<Control> _edges = new();

    public WindowFrame()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;

        Caption = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        // TopRight anchoring with growth toward Begin keeps the button row pinned 6 px from the
        // top-right corner as buttons are added leftward.
        Caption.SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
        Caption.GrowHorizontal = GrowDirection.Begin;
        Caption.OffsetTop = 6; Caption.OffsetRight = -6;
        Caption.AddThemeConstantOverride("separation", 0);
        AddChild(Caption);

        Caption.AddChild(Cap(Glyphs.G.Minimise, "Minimise", () => Glass.Minimise(GetWindow())));
        _max = Cap(Glyphs.G.Maximise, "Maximise", ToggleMaximise);
        Caption.AddChild(_max);
        var close = Cap(Glyphs.G.Close, "Close", () => { if (CloseRequested != null) CloseRequested(); else GetTree().Quit(); });
        close.HoverWash = new Color(0.90f, 0.17f, 0.14f); close.HoverIcon = Colors.White;
        Caption.AddChild(close);

        AddResizeEdges();
    }

    /// <summary>
    /// Each button gets a 44x32 minimum and an arrow cursor, and its press runs the supplied
    /// action.
    /// </summary>
    private static GlyphButton Cap(Glyphs.G g, string tip, Action a)
    {
        var b = new GlyphButton(g, 40, 14f, tip) { Square = true, CustomMinimumSize = new Vector2(44, 32), MouseDefaultCursorShape = CursorShape.Arrow };
        b.Pressed += a;
        return b;
    }

    /// <summary>
    /// The caller must add the returned control to the tree. A left press starts a window-manager
    /// drag unless maximised, and a double-click toggles maximise; AcceptEvent keeps the press from
    /// reaching controls underneath.
    /// </summary>
    public Control MakeDragStrip()
    {
        var drag = new Control { MouseFilter = MouseFilterEnum.Stop };
        drag.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
        drag.OffsetBottom = DragHeight;
        drag.GuiInput += e =>
        {
            if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left && b.Pressed)
            {
                // The first press of a double-click already arrived as a plain press and began a
                // drag, which is why Apply releases the grab before moving the window.
                if (b.DoubleClick) ToggleMaximise();
                else if (!Maximised) GetWindow().StartDrag();
                drag.AcceptEvent();
            }
        };
        return drag;
    }

    public void ToggleMaximise() => SetMaximised(!Maximised);

    public void SetMaximised(bool on)
    {
        var w = GetWindow();
        if (on)
        {
            // Geometry is saved only when coming from windowed, so maximising again while
            // maximised (for example onto another screen) keeps the first saved rectangle.
            if (!Maximised) _restoreRect = new Rect2I(w.Position, w.Size);
            // The monitor is chosen from the window's rectangle; a result of -1 (on no screen)
            // falls back to the window's current screen.
            int s = DisplayServer.GetScreenFromRect(new Rect2(w.Position, w.Size));
            if (s < 0) s = w.CurrentScreen;
            var r = DisplayServer.ScreenGetUsableRect(s);
            // If the usable area is within 2 px of the full screen in either axis, it is shrunk by
            // 1 px on every side, e.g. 1920x1080 usable on a 1920x1080 screen becomes 1918x1078 at
            // (+1,+1), so the window never exactly covers the monitor.
            if (r.Size.X >= DisplayServer.ScreenGetSize(s).X - 2 || r.Size.Y >= DisplayServer.ScreenGetSize(s).Y - 2)
                r = new Rect2I(r.Position + Vector2I.One, r.Size - new Vector2I(2, 2));
            Apply(w, r);
        }
        else
        {
            var r = _restoreRect;
            // With no saved size, or one lying on no screen, a window of at most 1360x860 is
            // centred in the usable area, e.g. 1920x1040 gives 1360x860 at offset (280,90).
            if (r.Size == Vector2I.Zero || DisplayServer.GetScreenFromRect(new Rect2(r.Position, r.Size)) < 0)
            {
                var sr = DisplayServer.ScreenGetUsableRect(w.CurrentScreen);
                var sz = new Vector2I(Math.Min(1360, sr.Size.X), Math.Min(860, sr.Size.Y));
                r = new Rect2I(sr.Position + (sr.Size - sz) / 2, sz);
            }
            Apply(w, r);
        }
        Maximised = on;
        _max.Glyph = on ? Glyphs.G.Restore : Glyphs.G.Maximise;
        _max.TooltipText = on ? "Restore" : "Maximise";
        // Hiding the grips stops a maximised window from being edge-resized.
        foreach (var e in _edges) e.Visible = !on;
        MaximisedChanged?.Invoke(on);
    }

    /// <summary>
    /// Settles once at once and again after 0.05 s and 0.25 s, with processAlways so a paused tree
    /// still runs the timers. A later Apply bumps _applyId, so earlier timers return early and
    /// rapid toggles end on the newest rectangle.
    /// </summary>
    private void Apply(Window w, Rect2I r)
    {
        // Leave the move/resize grab first: a drag that's mid-flight when we repoint the window fights
        // the new size and the frame ends up only partly covering the screen.
        Glass.ReleaseMouse();
        Settle(w, r);
        int id = ++_applyId;
        foreach (var d in new[] { 0.05, 0.25 })
            GetTree().CreateTimer(d, processAlways: true).Timeout += () =>
            {
                if (id != _applyId || !GodotObject.IsInstanceValid(w)) return;
                Settle(w, r);
                Glass.ReleaseMouse();
                w.MoveToForeground();
            };
    }

    /// <summary>
    /// Forces windowed mode and clears always-on-top before sizing, and writes each property only
    /// when it differs, so repeat settles do nothing once the window is in place.
    /// </summary>
    private static void Settle(Window w, Rect2I r)
    {
        if (w.Mode != Window.ModeEnum.Windowed) w.Mode = Window.ModeEnum.Windowed;
        if (w.AlwaysOnTop) w.AlwaysOnTop = false;
        if (w.Size != r.Size) w.Size = r.Size;
        if (w.Position != r.Position) w.Position = r.Position;
    }

    /// The size to remember, which for a maximised window is the one to come back to.
    public void SetRestoreRect(Rect2I r) => _restoreRect = r;
    /// <summary>
    /// While maximised this reports the saved rectangle; otherwise it reports the live window
    /// geometry.
    /// </summary>
    public Rect2I RestoreRect => Maximised ? _restoreRect : new Rect2I(GetWindow().Position, GetWindow().Size);

    /// <summary>
    /// Adds 5 px strips along each side and 10x10 squares at the corners. The corners are added
    /// later, so as later siblings they take input first where they overlap the strips.
    /// </summary>
    private void AddResizeEdges()
    {
        void Edge(LayoutPreset preset, DisplayServer.WindowResizeEdge edge, CursorShape cursor, Action<Control> place)
        {
            var c = new Control { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = cursor };
            c.SetAnchorsAndOffsetsPreset(preset); place(c);
            c.GuiInput += e =>
            {
                if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left && b.Pressed)
                { GetWindow().StartResize(edge); c.AcceptEvent(); }
            };
            AddChild(c); _edges.Add(c);
        }
        const int strip = 5, corner = 10;
        Edge(LayoutPreset.LeftWide, DisplayServer.WindowResizeEdge.Left, CursorShape.Hsize, c => c.OffsetRight = strip);
        Edge(LayoutPreset.RightWide, DisplayServer.WindowResizeEdge.Right, CursorShape.Hsize, c => c.OffsetLeft = -strip);
        Edge(LayoutPreset.TopWide, DisplayServer.WindowResizeEdge.Top, CursorShape.Vsize, c => c.OffsetBottom = strip);
        Edge(LayoutPreset.BottomWide, DisplayServer.WindowResizeEdge.Bottom, CursorShape.Vsize, c => c.OffsetTop = -strip);
        Edge(LayoutPreset.TopLeft, DisplayServer.WindowResizeEdge.TopLeft, CursorShape.Fdiagsize, c => { c.OffsetRight = corner; c.OffsetBottom = corner; });
        Edge(LayoutPreset.TopRight, DisplayServer.WindowResizeEdge.TopRight, CursorShape.Bdiagsize, c => { c.OffsetLeft = -corner; c.OffsetBottom = corner; });
        Edge(LayoutPreset.BottomLeft, DisplayServer.WindowResizeEdge.BottomLeft, CursorShape.Bdiagsize, c => { c.OffsetRight = corner; c.OffsetTop = -corner; });
        Edge(LayoutPreset.BottomRight, DisplayServer.WindowResizeEdge.BottomRight, CursorShape.Fdiagsize, c => { c.OffsetLeft = -corner; c.OffsetTop = -corner; });
    }
}
