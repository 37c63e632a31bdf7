/*
 * Stand-in for the Godot engine: CanvasItem and Control. Drawing calls do nothing (the frame loop
 * still calls _Draw after QueueRedraw, so the drawing code runs). A Control's rect comes from its
 * anchors and offsets inside its parent, or from its parent container; the frame loop's layout
 * pass (Layout) settles every rect, clamps sizes to the combined minimum size with the grow
 * direction deciding which edge moves, and emits Resized and MinimumSizeChanged on changes.
 * Theme items are looked up as Godot does: the control's overrides, then the Theme of the nearest
 * ancestors for the type variation and the engine class chain, then a few engine defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }

public partial class CanvasItem : Node
{
    public new class SignalName : Node.SignalName { }
    public enum TextureFilterEnum { ParentNode, Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps, NearestWithMipmapsAnisotropic, LinearWithMipmapsAnisotropic }

    private bool _visible = true;
    internal bool Redraw = true;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (Parent is not CanvasItem p || p.IsVisibleAlong()) Propagate(this);
        }
    }
    public Color Modulate { get; set; } = Colors.White;
    public Color SelfModulate { get; set; } = Colors.White;
    public Material Material { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }
    public event Action VisibilityChanged { add => Connect("visibility_changed", value); remove => Disconnect("visibility_changed", value); }

    /// <summary>Visible itself and through every CanvasItem above it (the tree is not asked).</summary>
    private bool IsVisibleAlong()
    {
        for (CanvasItem c = this; ; c = (CanvasItem)c.Parent)
        {
            if (!c._visible) return false;
            if (c.Parent is not CanvasItem) return c.Parent is not Window w || w.Visible;
        }
    }

    public bool IsVisibleInTree() => Tree is not null && IsVisibleAlong();

    private static void Propagate(CanvasItem c)
    {
        if (c is Control me && !c.IsVisibleInTree() && c.GetViewport() is { } vp && vp.GuiGetFocusOwner() is { } f && (f == me || me.IsAncestorOf(f)))
            f.ReleaseFocus();
        if (c._visible) c.Redraw = true;
        c.Fire("visibility_changed");
        foreach (Node k in c.AllKids.ToList()) if (k is CanvasItem ci && ci._visible) Propagate(ci);
    }

    public void QueueRedraw() => Redraw = true;
    public virtual void _Draw() { }

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? default;
    public Vector2 GetGlobalMousePosition() => GetViewport()?.Mouse ?? Vector2.Zero;
    /// <summary>
    /// The stub has no scale or rotation, so this is a plain difference of positions. Godot inverts
    /// the control's whole global transform instead.
    /// </summary>
    public Vector2 GetLocalMousePosition() => GetGlobalMousePosition() - ((this as Control)?.GlobalPosition ?? Vector2.Zero);

    // Drawing: the stand-in draws nothing.
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(ReadOnlySpan<Vector2> points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
}

public partial class Control : CanvasItem
{
    public new class SignalName : CanvasItem.SignalName { }
    public enum LayoutPreset { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }
    public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }
    public enum GrowDirection { Begin, End, Both }
    [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public enum MouseFilterEnum { Stop, Pass, Ignore }
    public enum FocusModeEnum { None, Click, All }
    public enum CursorShape { Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help }
    public delegate void GuiInputEventHandler(InputEvent @event);

    private readonly float[] _anchor = new float[4], _offset = new float[4];
    internal Vector2 Pos, Sz;
    private Vector2 _lastMin, _minCache;
    private int _minPass = -1;
    private readonly Dictionary<(string Kind, string Name), object> _overrides = new();

    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public float SizeFlagsStretchRatio { get; set; } = 1;
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; }
    public CursorShape MouseDefaultCursorShape { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public bool ClipContents { get; set; }
    public string TooltipText { get; set; } = "";
    /// <summary>The name screen readers say (Godot 4.5).</summary>
    public string AccessibilityName { get; set; } = "";
    public Theme Theme { get; set; }
    public StringName ThemeTypeVariation { get; set; } = "";

    public float AnchorLeft { get => _anchor[0]; set { _anchor[0] = value; Refit(); } }
    public float OffsetLeft { get => _offset[0]; set { _offset[0] = value; Refit(); } }
    public float OffsetTop { get => _offset[1]; set { _offset[1] = value; Refit(); } }
    public float OffsetRight { get => _offset[2]; set { _offset[2] = value; Refit(); } }
    public float OffsetBottom { get => _offset[3]; set { _offset[3] = value; Refit(); } }

    public event Action Resized { add => Connect("resized", value); remove => Disconnect("resized", value); }
    public event Action MinimumSizeChanged { add => Connect("minimum_size_changed", value); remove => Disconnect("minimum_size_changed", value); }
    public event Action FocusEntered { add => Connect("focus_entered", value); remove => Disconnect("focus_entered", value); }
    public event Action FocusExited { add => Connect("focus_exited", value); remove => Disconnect("focus_exited", value); }
    public event Action MouseEntered { add => Connect("mouse_entered", value); remove => Disconnect("mouse_entered", value); }
    public event Action MouseExited { add => Connect("mouse_exited", value); remove => Disconnect("mouse_exited", value); }
    public event GuiInputEventHandler GuiInput { add => Connect("gui_input", value); remove => Disconnect("gui_input", value); }

    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
    public virtual string _GetTooltip(Vector2 atPosition) => TooltipText;
    public virtual void _GuiInput(InputEvent @event) { }
    /// <summary>The engine class's own input handling, after _GuiInput (buttons, text fields).</summary>
    internal virtual void BuiltInGuiInput(InputEvent e) { }

    // ------------------------------------------------------------------ rect

    public Vector2 Position
    {
        get => Pos;
        set { if (Parent is Container) SetRect(value, Sz); else { SetOffsets(value, Sz, ParentSize()); Refit(); } }
    }
    public Vector2 Size
    {
        get => Sz;
        set
        {
            Vector2 v = value.Max(GetCombinedMinimumSize());
            if (Parent is Container) SetRect(Pos, v); else { SetOffsets(Pos, v, ParentSize()); Refit(); }
        }
    }
    public Vector2 GlobalPosition
    {
        get { Vector2 g = Pos; for (Node n = Parent; n is Control c; n = c.Parent) g += c.Pos; return g; }
    }
    public Rect2 GetGlobalRect() => new(GlobalPosition, Sz);
    public Vector2 GetScreenPosition() => GlobalPosition + (GetWindow() is { } w ? (Vector2)w.Position : Vector2.Zero);
    public void ResetSize() => Size = Vector2.Zero;

    private void SetOffsets(Vector2 pos, Vector2 size, Vector2 p)
    {
        _offset[0] = pos.X - _anchor[0] * p.X; _offset[1] = pos.Y - _anchor[1] * p.Y;
        _offset[2] = pos.X + size.X - _anchor[2] * p.X; _offset[3] = pos.Y + size.Y - _anchor[3] * p.Y;
    }

    internal Vector2 ParentSize() => Parent is Control c ? c.Sz : Tree is null ? Vector2.Zero : GetViewport()?.VisibleSize ?? Vector2.Zero;

    /// <summary>The rect from anchors and offsets, unless a container places this control.</summary>
    internal void Refit()
    {
        if (Parent is Container) return;
        Vector2 p = ParentSize();
        float l = _anchor[0] * p.X + _offset[0], t = _anchor[1] * p.Y + _offset[1];
        float w = _anchor[2] * p.X + _offset[2] - l, h = _anchor[3] * p.Y + _offset[3] - t;
        Vector2 m = GetCombinedMinimumSize();
        if (w < m.X) { l += GrowHorizontal == GrowDirection.Begin ? w - m.X : GrowHorizontal == GrowDirection.Both ? (w - m.X) / 2 : 0; w = m.X; }
        if (h < m.Y) { t += GrowVertical == GrowDirection.Begin ? h - m.Y : GrowVertical == GrowDirection.Both ? (h - m.Y) / 2 : 0; h = m.Y; }
        SetRect(new(l, t), new(w, h));
    }

    internal void SetRect(Vector2 pos, Vector2 size)
    {
        bool resized = size != Sz;
        Pos = pos; Sz = size;
        if (!resized) return;
        Redraw = true;
        Layout.Changed = true;
        // Only resized fires, and only on a size change. Godot also emits item_rect_changed
        // whenever the rect changes, including a move.
        if (Tree is not null) Fire("resized");
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        // Each preset puts both edges of an axis at the start, the centre or the end, or spreads
        // them over the whole parent ("wide").
        int H(LayoutPreset p) => p switch
        {
            LayoutPreset.TopLeft or LayoutPreset.BottomLeft or LayoutPreset.CenterLeft or LayoutPreset.LeftWide => 0,
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 1,
            LayoutPreset.TopRight or LayoutPreset.BottomRight or LayoutPreset.CenterRight or LayoutPreset.RightWide => 2,
            _ => 3,
        };
        int V(LayoutPreset p) => p switch
        {
            LayoutPreset.TopLeft or LayoutPreset.TopRight or LayoutPreset.CenterTop or LayoutPreset.TopWide => 0,
            LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 1,
            LayoutPreset.BottomLeft or LayoutPreset.BottomRight or LayoutPreset.CenterBottom or LayoutPreset.BottomWide => 2,
            _ => 3,
        };
        Vector2 min = GetCombinedMinimumSize();
        Vector2 size = resizeMode switch
        {
            LayoutPresetMode.KeepWidth => new(Sz.X, min.Y),
            LayoutPresetMode.KeepHeight => new(min.X, Sz.Y),
            LayoutPresetMode.KeepSize => Sz,
            _ => min,
        };
        void Axis(int kind, int a, float len)
        {
            (_anchor[a], _anchor[a + 2]) = kind switch { 0 => (0f, 0f), 1 => (0.5f, 0.5f), 2 => (1f, 1f), _ => (0f, 1f) };
            (_offset[a], _offset[a + 2]) = kind switch
            {
                0 => (margin, len + margin),
                1 => (-len / 2, len / 2),
                2 => (-len - margin, -margin),
                _ => (margin, -margin),
            };
        }
        Axis(H(preset), 0, size.X);
        Axis(V(preset), 1, size.Y);
        Refit();
    }

    // ------------------------------------------------------------------ minimum size

    public Vector2 GetCombinedMinimumSize()
    {
        // The minimum size is recomputed on every call outside a layout pass and cached for a
        // single pass. Godot caches it until UpdateMinimumSize runs, so here a changed value shows
        // without that call.
        if (Layout.InPass && _minPass == Layout.Pass) return _minCache;
        Vector2 m = CustomMinimumSize.Max(MinSize());
        if (Layout.InPass) { _minPass = Layout.Pass; _minCache = m; }
        return m;
    }

    /// <summary>The engine class's own minimum size. A script's _GetMinimumSize counts only on classes
    /// that have none of their own, as Godot documents.</summary>
    internal virtual Vector2 MinSize() => _GetMinimumSize();

    public void UpdateMinimumSize() => Layout.Changed = true;

    /// <summary>Places the children (a container sorts them), then lays each one out in turn.</summary>
    internal void Arrange()
    {
        Vector2 m = GetCombinedMinimumSize();
        if (m != _lastMin) { _lastMin = m; Layout.Changed = true; Fire("minimum_size_changed"); }
        if (this is Container box) box.Sort();
        foreach (Node k in AllKids.ToList())
        {
            if (k.Parent != this) continue;
            if (k is Control c) { c.Refit(); c.Arrange(); }
            else Layout.Walk(k, k is Viewport v ? v.VisibleSize : Sz);
        }
    }

    // ------------------------------------------------------------------ focus and input

    public bool HasFocus() => GetViewport()?.GuiGetFocusOwner() == this;
    public void GrabFocus() { if (FocusMode != FocusModeEnum.None && Tree is not null) GetViewport()?.Focus(this); }
    public void ReleaseFocus() { if (HasFocus()) GetViewport().GuiReleaseFocus(); }
    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    /// <summary>One GUI event as Godot delivers it: the GuiInput signal, then _GuiInput, then the
    /// class's own handling, each only while the event is not handled yet.</summary>
    internal void CallGuiInput(InputEvent e)
    {
        Viewport vp = GetViewport();
        Fire("gui_input", e);
        if (Tree is null || vp.IsInputHandled()) return;
        EngineHost.Guard(() => _GuiInput(e));
        if (Tree is null || vp.IsInputHandled()) return;
        BuiltInGuiInput(e);
    }

    // ------------------------------------------------------------------ theme

    public void AddThemeColorOverride(StringName name, Color color) => _overrides[("color", name)] = color;
    /// <summary>
    /// Overrides are only stored, and of these setters only the constant override asks for another
    /// layout pass. Godot sends a theme-changed notification and updates the minimum size on every
    /// override.
    /// </summary>
    public void AddThemeConstantOverride(StringName name, int constant) { _overrides[("constant", name)] = constant; Layout.Changed = true; }
    public void AddThemeFontOverride(StringName name, Font font) => _overrides[("font", name)] = font;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _overrides[("font_size", name)] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _overrides[("stylebox", name)] = stylebox;

    public int GetThemeConstant(StringName name, StringName themeType = null) =>
        ThemeItem("constant", name, themeType) is int i ? i : Theme.DefaultConstant(GodotClass, name);

    internal int FontSize() => ThemeItem("font_size", "font_size", null) is int s ? s : DefaultFontSize();
    internal StyleBox Style(string name) => ThemeItem("stylebox", name, null) as StyleBox;
    internal Texture2D IconOf(string name) => ThemeItem("icon", name, null) as Texture2D;

    private int DefaultFontSize()
    {
        for (Node n = this; n is Control c; n = c.Parent) if (c.Theme is { DefaultFontSize: > 0 } t) return t.DefaultFontSize;
        return 16;
    }

    private object ThemeItem(string kind, string name, string themeType)
    {
        // When a themeType is passed, overrides are skipped and only that type's variation chain
        // is searched. Godot still checks overrides when the type is the control's class or
        // variation, and it also adds the type's engine class chain.
        if (themeType is null && _overrides.TryGetValue((kind, name), out object o)) return o;
        var types = new List<string>();
        for (string v = themeType ?? ThemeTypeVariation; !string.IsNullOrEmpty(v);) { types.Add(v); v = ThemeOwnerVariation(v); }
        if (themeType is null)
            for (Type t = GetType(); t != typeof(GodotObject); t = t.BaseType)
                if (t.Assembly == typeof(Control).Assembly) types.Add(t.Name);
        // The owner walk stops at the first ancestor that is not a Control, so a Window's Theme is
        // never consulted, unlike in Godot. An item found in no Theme gives null here, where Godot
        // falls back to the project and default themes.
        for (Node n = this; n is Control c; n = c.Parent)
            if (c.Theme is { } theme)
                foreach (string type in types)
                    if (theme.Get(kind, type, name) is { } found) return found;
        return null;
    }

    private string ThemeOwnerVariation(string v)
    {
        for (Node n = this; n is Control c; n = c.Parent) if (c.Theme?.BaseOf(v) is { } b) return b;
        return null;
    }
}

/// <summary>The frame loop's layout pass: every rect in every viewport, again while anything moved.</summary>
internal static class Layout
{
    internal static bool Changed, InPass;
    internal static int Pass;

    internal static void Run(Node root)
    {
        // At most four passes run per call, and a layout still changing after the fourth is left
        // as it stands. Godot keeps queuing sorts until the layout settles.
        for (int i = 0; i < 4; i++)
        {
            Changed = false; InPass = true; Pass++;
            try { Walk(root, root is Viewport v ? v.VisibleSize : Vector2.Zero); }
            finally { InPass = false; }
            if (!Changed) break;
        }
    }

    /// <summary>Controls under a non-Control node are laid out against the viewport's visible rect.</summary>
    internal static void Walk(Node n, Vector2 area)
    {
        foreach (Node k in n.AllKids.ToList())
        {
            if (k.Parent != n) continue;
            if (k is Viewport v) Walk(v, v.VisibleSize);
            else if (k is Control c) { c.Refit(); c.Arrange(); }
            else Walk(k, area);
        }
    }
}
