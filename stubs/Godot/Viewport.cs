/*
 * Stand-in for the Godot engine: viewports and windows, and how input reaches the nodes. PushInput
 * routes an event as Godot does: _Input of the viewport's nodes in reverse tree order, then, unless
 * handled, the GUI: a mouse button goes to the control under the pointer (or the one the host
 * names), a key to the focused control, each climbing to the parent controls until accepted (a
 * mouse event stops at a control whose filter is Stop). A key nobody took moves the focus (Tab,
 * Shift+Tab, the arrows). The root window is the one on the single screen DisplayServer reports;
 * dialogs and popups are windows that show and hide, and the host answers them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Viewport : Node
{
    private Control _focus, _pressed;
    private List<Control> _hovered = new();
    private bool _handled;
    internal Vector2 Mouse;

    public bool Disable3D { get; set; }
    public bool GuiDisableInput { get; set; }
    public ViewportTexture GetTexture() => new(this);
    internal virtual Vector2 VisibleSize => Vector2.Zero;
    public Rect2 GetVisibleRect() => new(Vector2.Zero, VisibleSize);

    public Control GuiGetFocusOwner() => _focus;
    public void GuiReleaseFocus() { if (_focus is { } f) { _focus = null; f.Redraw = true; f.Fire("focus_exited"); } }
    public void SetInputAsHandled() => _handled = true;
    public bool IsInputHandled() => _handled;

    internal void Focus(Control c)
    {
        if (_focus == c) return;
        GuiReleaseFocus();
        _focus = c; c.Redraw = true;
        c.Fire("focus_entered");
        for (Node n = c.Parent; n is Control p; n = p.Parent)
            if (p is ScrollContainer { FollowFocus: true } s && _focus == c) s.Show(c);
    }

    /// <summary>A node left the tree: it keeps no focus, press or hover here.</summary>
    internal void Forget(Node n)
    {
        if (_focus == n) { _focus = null; n.Fire("focus_exited"); }
        if (_pressed == n) _pressed = null;
        _hovered.Remove(n as Control);
    }

    /// <summary>The pointer rests on a control: it and its ancestors up to one that stops the mouse are
    /// hovered; those left get MouseExited (innermost first), those entered MouseEntered (outermost first).</summary>
    internal void Hover(Control c)
    {
        var now = new List<Control>();
        for (Control a = c; a is not null; a = a.Parent as Control)
        {
            if (a.MouseFilter != Control.MouseFilterEnum.Ignore) now.Add(a);
            if (a.MouseFilter == Control.MouseFilterEnum.Stop) break;
        }
        if (c is not null) Mouse = c.GlobalPosition + c.Size / 2;
        foreach (Control gone in _hovered.Except(now).ToList()) { gone.Redraw = true; gone.Fire("mouse_exited"); }
        var before = _hovered;
        _hovered = now;
        foreach (Control came in now.Except(before).Reverse().ToList()) { came.Redraw = true; came.Fire("mouse_entered"); }
    }

    internal bool IsHovered(Control c) => _hovered.Contains(c);

    public void PushInput(InputEvent @event, bool inLocalCoords = false) => Push(@event, null);

    /// <summary>Routes one event; <paramref name="target"/> names the control a mouse event is for (the host's
    /// click), where Godot would find the one under the pointer.</summary>
    internal void Push(InputEvent e, Control target)
    {
        _handled = false;
        if (e is InputEventMouse m) Mouse = m.Position;
        foreach (Node n in Members(this).Where(n => n.InputOn).Reverse().ToList())
        {
            if (_handled) return;
            if (n.Tree is not null && n.InputOn) EngineHost.Guard(() => n._Input(e));
        }
        if (_handled || GuiDisableInput) return;
        if (e is InputEventMouseButton mb)
        {
            Control to = mb.Pressed ? target ?? At(mb.Position) : _pressed ?? target;
            // A control that ignores the mouse lets it through to the one it lies on.
            while (to is { MouseFilter: Control.MouseFilterEnum.Ignore }) to = to.Parent as Control;
            if (mb.Pressed) _pressed = to; else _pressed = null;
            if (to is null) return;
            if (mb.Pressed && mb.ButtonIndex == MouseButton.Left && to.FocusMode == Control.FocusModeEnum.All) to.GrabFocus();
            Climb(to, e, true);
        }
        else if (e is InputEventKey k && _focus is { } f)
        {
            Climb(f, e, false);
            if (!_handled && k.Pressed) Navigate(k);
        }
    }

    private void Climb(Control c, InputEvent e, bool mouse)
    {
        for (; c is not null; c = c.Parent as Control)
        {
            InputEvent local = e is InputEventMouse m ? m.At(m.Position - c.GlobalPosition) : e;
            if (c.MouseFilter != Control.MouseFilterEnum.Ignore) c.CallGuiInput(local);
            if (c.Tree is null || _handled) return;
            if (mouse && c.MouseFilter == Control.MouseFilterEnum.Stop) return;
        }
    }

    /// <summary>The topmost visible control under a point that takes the mouse.</summary>
    private Control At(Vector2 p) => Members(this).OfType<Control>().Reverse()
        .FirstOrDefault(c => c.MouseFilter != Control.MouseFilterEnum.Ignore && c.IsVisibleInTree() && c.GetGlobalRect().HasPoint(p));

    /// <summary>Godot's focus keys: Tab and Shift+Tab in tree order, the arrows to the nearest control that way.</summary>
    private void Navigate(InputEventKey k)
    {
        if (k.CtrlPressed || k.AltPressed || k.MetaPressed) return;
        var all = Members(this).OfType<Control>().Where(c => c.FocusMode == Control.FocusModeEnum.All && c.IsVisibleInTree()).ToList();
        int at = all.IndexOf(_focus);
        Control next = null;
        if (k.Keycode == Key.Tab && all.Count > 0)
            next = all[((k.ShiftPressed ? at - 1 : at + 1) + all.Count) % all.Count];
        else if (!k.ShiftPressed && k.Keycode is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            Vector2 way = k.Keycode switch { Key.Up => Vector2.Up, Key.Down => Vector2.Down, Key.Left => Vector2.Left, _ => Vector2.Right };
            Vector2 from = _focus.GlobalPosition + _focus.Size / 2;
            float Score(Control c)
            {
                Vector2 d = c.GlobalPosition + c.Size / 2 - from;
                float along = d.X * way.X + d.Y * way.Y, across = MathF.Abs(d.X * way.Y - d.Y * way.X);
                return along <= 1 ? float.MaxValue : along + 2 * across;
            }
            next = all.Where(c => c != _focus).OrderBy(Score).FirstOrDefault(c => Score(c) < float.MaxValue);
        }
        if (next is null) return;
        next.GrabFocus();
        SetInputAsHandled();
    }

    /// <summary>The nodes of this viewport in tree order, not those of viewports inside it.</summary>
    private static IEnumerable<Node> Members(Node from)
    {
        foreach (Node k in from.AllKids.ToList())
        {
            if (k is Viewport) continue;
            yield return k;
            foreach (Node n in Members(k)) yield return n;
        }
    }
}

public partial class SubViewport : Viewport
{
    public enum UpdateMode { Disabled, Once, WhenVisible, WhenParentVisible, Always }
    public Vector2I Size { get; set; } = new(512, 512);
    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
    internal override Vector2 VisibleSize => Size;
}

public partial class Window : Viewport
{
    public enum ModeEnum { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
    private Vector2I _size = new(100, 100), _min;
    private bool _visible = true, _hasFocus;

    public string Title { get; set; } = "";
    public Vector2I Position { get; set; }
    public Vector2I MinSize { get => _min; set { _min = value; Size = _size; } }
    public ModeEnum Mode { get; set; }
    public bool AlwaysOnTop { get; set; }
    public float ContentScaleFactor { get; set; } = 1;
    public int CurrentScreen { get; set; }
    public Vector2I Size
    {
        get => _size;
        set => _size = new(Math.Max(value.X, MinSize.X), Math.Max(value.Y, MinSize.Y));
    }
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (!value) Hidden();
        }
    }
    internal override Vector2 VisibleSize => new Vector2(_size.X, _size.Y) / ContentScaleFactor;
    internal virtual void Hidden() { }

    public bool HasFocus() => _hasFocus;
    public void GrabFocus() => _hasFocus = true;
    [Obsolete("This method is deprecated. Use GrabFocus() instead.")]
    public void MoveToForeground() => GrabFocus();
    public int GetWindowId() => this == Tree?.Root ? 0 : -1;
    public void Hide() => Visible = false;
    /// <summary>Shows the window, at the rect when one is given.</summary>
    public void Popup(Rect2I? rect = null)
    {
        if (rect is { } r) { Position = r.Position; Size = r.Size; }
        Visible = true;
        _hasFocus = true;
    }
    public void ResetSize() => Size = MinSize;
    /// <summary>The window manager would move or resize the window; here nothing does.</summary>
    public void StartDrag() { }
    public void StartResize(DisplayServer.WindowResizeEdge edge) { }
}

public partial class Popup : Window
{
    public Popup() => Visible = false;
    public event Action PopupHide { add => Connect("popup_hide", value); remove => Disconnect("popup_hide", value); }
    internal override void Hidden() => Fire("popup_hide");
}

public partial class PopupMenu : Popup
{
    internal readonly List<(string Label, long Id, bool Separator)> Items = new();
    public delegate void IdPressedEventHandler(long id);
    public event IdPressedEventHandler IdPressed { add => Connect("id_pressed", value); remove => Disconnect("id_pressed", value); }
    internal event Action<long> IndexPressed;

    public void AddItem(string label, int id = -1, Key accel = Key.None) => Items.Add((label, id == -1 ? Items.Count : id, false));
    public void AddSeparator(string label = "", int id = -1) => Items.Add((label, id, true));
    public int ItemCount => Items.Count;
    public string GetItemText(int idx) => Items[idx].Label;

    /// <summary>The user chose an item: the menu closes and says which.</summary>
    internal void Choose(int index)
    {
        Hide();
        Fire("id_pressed", Items[index].Id);
        IndexPressed?.Invoke(index);
    }
}

public partial class AcceptDialog : Window
{
    public AcceptDialog() => Visible = false;
    public event Action Canceled { add => Connect("canceled", value); remove => Disconnect("canceled", value); }
    /// <summary>The dialog was dismissed.</summary>
    internal void Cancel() { Hide(); Fire("canceled"); }
}

public partial class ConfirmationDialog : AcceptDialog { }

public partial class FileDialog : ConfirmationDialog
{
    public enum FileModeEnum { OpenFile, OpenFiles, OpenDir, OpenAny, SaveFile }
    public enum AccessEnum { Resources, Userdata, Filesystem }
    public delegate void DirSelectedEventHandler(string dir);
    public FileModeEnum FileMode { get; set; } = FileModeEnum.SaveFile;
    public AccessEnum Access { get; set; }
    public bool UseNativeDialog { get; set; }
    public string CurrentDir { get; set; } = "";
    public event DirSelectedEventHandler DirSelected { add => Connect("dir_selected", value); remove => Disconnect("dir_selected", value); }

    /// <summary>The user chose a folder.</summary>
    internal void Select(string dir) { Hide(); Fire("dir_selected", dir); }
}
