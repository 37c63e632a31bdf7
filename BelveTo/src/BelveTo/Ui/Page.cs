/*
 * Gives every page the same frame: the page fills its parent and holds one SmoothScroll, with a
 * single zero-gap column inside it that all content goes into, so the whole page scrolls as one.
 * Subclasses build into Col, call Title to add a heading row inset like the rest, and override
 * whichever empty hooks they need.
 */
using System;
using Godot;
using BelveTo.Core;

namespace BelveTo.Ui;

/// <summary>
/// What every page is: a column that scrolls the whole way under fixed
/// margins. Pages do not scroll themselves; the column does. Independent
/// panes inside a page still scroll on their own, as they should.
/// </summary>
public abstract partial class Page : Control
{
    protected readonly App App;
    protected readonly VBoxContainer Col;
    public readonly SmoothScroll Scroll;

    protected HBoxContainer Head;

    public const int Left = 116, Right = 32;

    protected Page(App app)
    {
        App = app;
        // The page itself ignores the mouse; the column inside it passes events on, so input is
        // handled by the content and the scroll container.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        Scroll = new SmoothScroll();
        AddChild(Scroll);

        // The gap is zero so each section sets its own spacing, as Title does through its inset.
        Col = Kit.Col(0);
        Col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Col.MouseFilter = MouseFilterEnum.Pass;
        Scroll.AddChild(Col);
    }

    /// <summary>The title is inset along with everything else on the page.</summary>
    protected HBoxContainer Title(string title, params Godot.Control[] right)
    {
        // The Fill spacer between the title and the extra controls pushes those controls to the
        // row's right end.
        Head = Kit.Row(10, Kit.Title(title, 30), Kit.Fill());
        foreach (Godot.Control c in right)
            Head.AddChild(c);
        Head.CustomMinimumSize = new Vector2(0, 46);
        // The heading goes into Col after whatever is already there, so call Title before adding
        // content if it is to appear first.
        Col.AddChild(Kit.Inset(Head, Left, 52, Right, 10));
        return Head;
    }

    public virtual Tint Rest => Tint.Hub;

    public virtual void Opened() { }

    /// <summary>Called when the user leaves for another page.</summary>
    public virtual void Closed() { }

    /// <summary>Called after another screen changed a shared piece of state.</summary>
    public virtual void Changed() { }

    public virtual void Progress() { }

    public virtual void Frame(double dt) { }

    /// <returns>true when the page used the key.</returns>
    public virtual bool Press(InputEventKey k) => false;
}
