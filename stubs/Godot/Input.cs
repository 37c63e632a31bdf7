/*
 * Stand-in for the Godot engine: input events, keys and mouse buttons (with Godot's key codes).
 * The one input action the project asks about, ui_accept, is Enter, keypad Enter or Space, as in
 * Godot's default input map; the focus keys are the ones Viewport moves the focus with.
 */
namespace Godot;

public enum Key : long
{
    None = 0, Space = 32, Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Escape = 4194305, Tab, Backtab, Backspace, Enter, KpEnter, Insert, Delete, Pause, Print, Sysreq, Clear,
    Home, End, Left, Up, Right, Down, Pageup, Pagedown, Shift, Ctrl, Meta, Alt, Capslock, Numlock, Scrolllock,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

public enum MouseButton : long { None, Left, Right, Middle, WheelUp, WheelDown, WheelLeft, WheelRight, Xbutton1, Xbutton2 }

public partial class InputEvent : Resource
{
    internal virtual bool IsDown => false;
    internal virtual bool IsRepeat => false;
    internal virtual bool IsAction(string action) => false;

    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsDown && (allowEcho || !IsRepeat) && IsAction(action);
}

public partial class InputEventFromWindow : InputEvent { }

public partial class InputEventWithModifiers : InputEventFromWindow
{
    public bool AltPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool MetaPressed { get; set; }
    public bool ShiftPressed { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    /// <summary>The character the key types, 0 for none.</summary>
    public long Unicode { get; set; }
    internal override bool IsDown => Pressed;
    internal override bool IsRepeat => Echo;
    internal override bool IsAction(string action) => action == "ui_accept" && Keycode is Key.Enter or Key.KpEnter or Key.Space;
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
    /// <summary>The same event at a position local to a control.</summary>
    internal InputEventMouse At(Vector2 local)
    {
        var e = (InputEventMouse)MemberwiseClone();
        e.GlobalPosition = Position;
        e.Position = local;
        return e;
    }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }
    public float Factor { get; set; } = 1;
    internal override bool IsDown => Pressed;
}

public partial class InputEventMouseMotion : InputEventMouse { }
