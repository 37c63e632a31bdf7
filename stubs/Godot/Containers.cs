/*
 * Stand-in for the Godot engine: the containers. Each sorts its visible children as Godot's does,
 * in plain terms: boxes share the spare length among children that expand, by stretch ratio and
 * never below a child's minimum; margin and panel containers inset their children; grids size
 * columns and rows to their widest and tallest; flows wrap at the container's width; a scroll
 * container gives its child its minimum height and moves it by the scroll. A child that does not
 * fill its cell is shrunk to its minimum at the start, centre or end of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Container : Control
{
    public Container() => MouseFilter = MouseFilterEnum.Pass;

    internal List<Control> Sortable() => Kids(false).OfType<Control>().Where(c => c.Visible).ToList();

    /// <summary>Left, top, right and bottom room kept around the children (margin and panel containers).</summary>
    internal virtual (float L, float T, float R, float B) Inset() => (0, 0, 0, 0);

    /// <summary>
    /// A plain Container here fits every visible child over its rect less the inset. Godot's base
    /// Container places nothing itself and leaves that to a subclass or to a sort_children handler.
    /// </summary>
    internal virtual void Sort()
    {
        var i = Inset();
        var r = new Rect2(new(i.L, i.T), Sz - new Vector2(i.L + i.R, i.T + i.B));
        foreach (Control c in Sortable()) Fit(c, r);
    }

    /// <summary>
    /// The base minimum size here is the largest child minimum plus the inset. Godot's base
    /// Container takes no minimum size from its children.
    /// </summary>
    internal override Vector2 MinSize()
    {
        var i = Inset();
        return Sortable().Aggregate(Vector2.Zero, (m, c) => m.Max(c.GetCombinedMinimumSize())) + new Vector2(i.L + i.R, i.T + i.B);
    }

    /// <summary>Godot's fit_child_in_rect: a child that does not fill shrinks to its minimum.</summary>
    internal static void Fit(Control c, Rect2 r)
    {
        Vector2 min = c.GetCombinedMinimumSize(), pos = r.Position, size = r.Size;
        static float Shrink(Control.SizeFlags f, float room, float min) =>
            f.HasFlag(SizeFlags.ShrinkEnd) ? room - min : f.HasFlag(SizeFlags.ShrinkCenter) ? MathF.Floor((room - min) / 2) : 0;
        if (!c.SizeFlagsHorizontal.HasFlag(SizeFlags.Fill)) { pos.X += Shrink(c.SizeFlagsHorizontal, size.X, min.X); size.X = min.X; }
        if (!c.SizeFlagsVertical.HasFlag(SizeFlags.Fill)) { pos.Y += Shrink(c.SizeFlagsVertical, size.Y, min.Y); size.Y = min.Y; }
        c.SetRect(pos, size.Max(min));
    }
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode { Begin, Center, End }
    private readonly bool _vertical;
    public BoxContainer() : this(false) { }
    internal BoxContainer(bool vertical) => _vertical = vertical;
    public AlignmentMode Alignment { get; set; }

    private float Along(Vector2 v) => _vertical ? v.Y : v.X;
    private float Across(Vector2 v) => _vertical ? v.X : v.Y;
    private Vector2 Make(float along, float across) => _vertical ? new(across, along) : new(along, across);

    internal override Vector2 MinSize()
    {
        var kids = Sortable();
        int sep = GetThemeConstant("separation");
        float along = kids.Sum(c => Along(c.GetCombinedMinimumSize())) + sep * Math.Max(0, kids.Count - 1);
        float across = kids.Count == 0 ? 0 : kids.Max(c => Across(c.GetCombinedMinimumSize()));
        return Make(along, across);
    }

    internal override void Sort()
    {
        var kids = Sortable();
        if (kids.Count == 0) return;
        int sep = GetThemeConstant("separation");
        var size = kids.ToDictionary(c => c, c => Along(c.GetCombinedMinimumSize()));
        bool Expands(Control c) => (_vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal).HasFlag(SizeFlags.Expand);
        var grow = kids.Where(Expands).ToList();
        float pool = Along(Sz) - sep * (kids.Count - 1) - kids.Where(c => !Expands(c)).Sum(c => size[c]);
        // Expanding children share the pool by ratio; one whose minimum is more than its share keeps
        // its minimum and leaves the pool to the others.
        while (grow.Count > 0)
        {
            float ratios = grow.Sum(c => c.SizeFlagsStretchRatio);
            var stuck = grow.Where(c => size[c] > pool * c.SizeFlagsStretchRatio / ratios).ToList();
            if (stuck.Count == 0) { foreach (Control c in grow) size[c] = pool * c.SizeFlagsStretchRatio / ratios; break; }
            foreach (Control c in stuck) { pool -= size[c]; grow.Remove(c); }
        }
        float used = kids.Sum(c => size[c]) + sep * (kids.Count - 1), at = 0;
        if (!kids.Any(Expands)) at = Alignment switch { AlignmentMode.Center => MathF.Floor((Along(Sz) - used) / 2), AlignmentMode.End => Along(Sz) - used, _ => 0 };
        foreach (Control c in kids)
        {
            Fit(c, new Rect2(Make(at, 0), Make(size[c], Across(Sz))));
            at += size[c] + sep;
        }
    }
}

public partial class HBoxContainer : BoxContainer { public HBoxContainer() : base(false) { } }
public partial class VBoxContainer : BoxContainer { public VBoxContainer() : base(true) { } }

public partial class MarginContainer : Container
{
    internal override (float L, float T, float R, float B) Inset() => (GetThemeConstant("margin_left"), GetThemeConstant("margin_top"),
        GetThemeConstant("margin_right"), GetThemeConstant("margin_bottom"));
}

public partial class PanelContainer : Container
{
    public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;
    internal override (float L, float T, float R, float B) Inset() => Style("panel") is { } s
        ? (s.Margin(0), s.Margin(1), s.Margin(2), s.Margin(3)) : (0, 0, 0, 0);
}

public partial class CenterContainer : Container
{
    internal override void Sort()
    {
        foreach (Control c in Sortable())
        {
            Vector2 m = c.GetCombinedMinimumSize();
            c.SetRect(((Sz - m) / 2).Round(), m);
        }
    }
}

public partial class GridContainer : Container
{
    public int Columns { get; set; } = 1;

    private (float[] W, float[] H, List<Control> Kids) Cells()
    {
        var kids = Sortable();
        int cols = Math.Max(1, Columns), rows = (kids.Count + cols - 1) / cols;
        float[] w = new float[cols], h = new float[rows];
        for (int i = 0; i < kids.Count; i++)
        {
            Vector2 m = kids[i].GetCombinedMinimumSize();
            w[i % cols] = Math.Max(w[i % cols], m.X); h[i / cols] = Math.Max(h[i / cols], m.Y);
        }
        return (w, h, kids);
    }

    internal override Vector2 MinSize()
    {
        var (w, h, _) = Cells();
        return new(w.Sum() + GetThemeConstant("h_separation") * Math.Max(0, w.Length - 1), h.Sum() + GetThemeConstant("v_separation") * Math.Max(0, h.Length - 1));
    }

    internal override void Sort()
    {
        var (w, h, kids) = Cells();
        int cols = w.Length, hs = GetThemeConstant("h_separation"), vs = GetThemeConstant("v_separation");
        // Columns and rows holding an expanding child share what is left over.
        void Share(float[] len, Func<int, bool> expands, float room)
        {
            var grow = Enumerable.Range(0, len.Length).Where(expands).ToList();
            float extra = room - len.Sum();
            if (grow.Count > 0 && extra > 0) foreach (int i in grow) len[i] += extra / grow.Count;
        }
        Share(w, c => kids.Where((k, i) => i % cols == c).Any(k => k.SizeFlagsHorizontal.HasFlag(SizeFlags.Expand)), Sz.X - hs * (cols - 1));
        Share(h, r => kids.Where((k, i) => i / cols == r).Any(k => k.SizeFlagsVertical.HasFlag(SizeFlags.Expand)), Sz.Y - vs * Math.Max(0, h.Length - 1));
        for (int i = 0; i < kids.Count; i++)
        {
            int c = i % cols, r = i / cols;
            Fit(kids[i], new Rect2(w.Take(c).Sum() + hs * c, h.Take(r).Sum() + vs * r, w[c], h[r]));
        }
    }
}

public partial class FlowContainer : Container
{
    /// <summary>Children in lines at a width: each line's children and its height.</summary>
    private List<(List<Control> Kids, float H)> Lines(float width)
    {
        int hs = GetThemeConstant("h_separation");
        var lines = new List<(List<Control>, float)>();
        List<Control> line = new(); float x = 0, h = 0;
        foreach (Control c in Sortable())
        {
            Vector2 m = c.GetCombinedMinimumSize();
            if (line.Count > 0 && width > 0 && x + hs + m.X > width) { lines.Add((line, h)); line = new(); x = 0; h = 0; }
            x += (line.Count > 0 ? hs : 0) + m.X; h = Math.Max(h, m.Y); line.Add(c);
        }
        if (line.Count > 0) lines.Add((line, h));
        return lines;
    }

    internal override Vector2 MinSize()
    {
        var lines = Lines(Sz.X);
        float w = Sortable().Select(c => c.GetCombinedMinimumSize().X).DefaultIfEmpty(0).Max();
        return new(w, lines.Sum(l => l.H) + GetThemeConstant("v_separation") * Math.Max(0, lines.Count - 1));
    }

    internal override void Sort()
    {
        int hs = GetThemeConstant("h_separation"), vs = GetThemeConstant("v_separation");
        float y = 0;
        foreach (var (kids, h) in Lines(Sz.X))
        {
            var grow = kids.Where(c => c.SizeFlagsHorizontal.HasFlag(SizeFlags.Expand)).ToList();
            float spare = Sz.X - kids.Sum(c => c.GetCombinedMinimumSize().X) - hs * (kids.Count - 1), x = 0;
            foreach (Control c in kids)
            {
                // Expanding children in a line split the spare width evenly here. Godot's
                // FlowContainer divides it by each child's stretch ratio.
                float w = c.GetCombinedMinimumSize().X + (grow.Contains(c) && spare > 0 ? spare / grow.Count : 0);
                Fit(c, new Rect2(x, y, w, h));
                x += w + hs;
            }
            y += h + vs;
        }
    }
}

public partial class HFlowContainer : FlowContainer { }

public partial class Range : Control
{
    public double MaxValue { get; set; } = 100;
    public double Page { get; set; }
    /// <summary>
    /// Value is stored as given, with no clamping, so ScrollVertical and Sort clamp it themselves.
    /// Godot's Range clamps it between its minimum and MaxValue less Page.
    /// </summary>
    public double Value { get; set; }
}

public partial class ScrollBar : Range { }
public partial class VScrollBar : ScrollBar { }

public partial class ScrollContainer : Container
{
    public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever, Reserve }
    /// <summary>
    /// The vertical bar stays hidden here and takes no width, and there is no horizontal bar. In
    /// Auto mode, Godot's ScrollContainer shows the bar when the child is taller than the view and
    /// narrows the child by the bar's width.
    /// </summary>
    private readonly VScrollBar _v = new() { Visible = false };

    public ScrollContainer()
    {
        ClipContents = true;
        AddChild(_v, false, InternalMode.Back);
    }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    /// <summary>Scrolls a control that takes the focus into view.</summary>
    public bool FollowFocus { get; set; }
    public VScrollBar GetVScrollBar() => _v;

    public int ScrollVertical
    {
        get => (int)_v.Value;
        // The child moves at the next layout pass, as Godot re-sorts it at the end of the frame.
        set => _v.Value = Math.Clamp(value, 0, Math.Max(0, _v.MaxValue - _v.Page));
    }

    private Control Child => Sortable().FirstOrDefault();

    internal override Vector2 MinSize()
    {
        Vector2 m = Child?.GetCombinedMinimumSize() ?? Vector2.Zero;
        // There is no vertical scroll mode here, so the minimum height is always zero. Godot's
        // ScrollContainer uses the child's height when vertical scrolling is disabled.
        return new(HorizontalScrollMode == ScrollMode.Disabled ? m.X : 0, 0);
    }

    internal override void Sort()
    {
        Vector2 m = Child?.GetCombinedMinimumSize() ?? Vector2.Zero;
        _v.MaxValue = m.Y; _v.Page = Sz.Y;
        _v.Value = Math.Clamp(_v.Value, 0, Math.Max(0, m.Y - Sz.Y));
        if (Child is not { } c) return;
        Vector2 size = m;
        if (c.SizeFlagsHorizontal.HasFlag(SizeFlags.Expand) || HorizontalScrollMode == ScrollMode.Disabled) size.X = Math.Max(Sz.X, m.X);
        if (c.SizeFlagsVertical.HasFlag(SizeFlags.Expand)) size.Y = Math.Max(Sz.Y, m.Y);
        c.SetRect(new(0, 0f - (float)_v.Value), size);
    }

    /// <summary>Brings a focused descendant into view, as FollowFocus does.</summary>
    internal void Show(Control c)
    {
        float top = c.GlobalPosition.Y - GlobalPosition.Y, bottom = top + c.Size.Y;
        if (top < 0) ScrollVertical += (int)MathF.Floor(top);
        else if (bottom > Sz.Y) ScrollVertical += (int)MathF.Ceiling(Math.Min(bottom - Sz.Y, top));
    }
}
