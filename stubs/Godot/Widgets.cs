/*
 * Stand-in for the Godot engine: the controls the project makes. Buttons press themselves on a left
 * click (press, then release inside) or on ui_accept from the keyboard, toggling first when in
 * toggle mode, as Godot's BaseButton does; an OptionButton opens its menu and reports a changed
 * choice; a LineEdit takes typed characters, Backspace and Enter. Minimum sizes come from the text
 * as the fallback font measures it, plus the theme's style margins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class BaseButton : Control
{
    public enum DrawMode { Normal, Pressed, Hover, Disabled, HoverPressed }
    public delegate void ToggledEventHandler(bool toggledOn);
    private bool _pressed, _attempt;

    public BaseButton() => FocusMode = FocusModeEnum.All;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    public bool ButtonPressed
    {
        get => _pressed;
        set { if (!ToggleMode || _pressed == value) return; _pressed = value; Redraw = true; Fire("toggled", value); }
    }
    public void SetPressedNoSignal(bool pressed) { if (ToggleMode) { _pressed = pressed; Redraw = true; } }
    public bool IsHovered() => GetViewport()?.IsHovered(this) == true;
    public DrawMode GetDrawMode() => Disabled ? DrawMode.Disabled
        : _attempt || _pressed ? (IsHovered() ? DrawMode.HoverPressed : DrawMode.Pressed)
        : IsHovered() ? DrawMode.Hover : DrawMode.Normal;

    public event Action Pressed { add => Connect("pressed", value); remove => Disconnect("pressed", value); }
    public event ToggledEventHandler Toggled { add => Connect("toggled", value); remove => Disconnect("toggled", value); }

    internal override void BuiltInGuiInput(InputEvent e)
    {
        bool down;
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } m)
        {
            down = m.Pressed;
            // A release away from the button is no press.
            if (!down && !new Rect2(Vector2.Zero, Sz).HasPoint(m.Position)) _attempt = false;
        }
        else if (e is InputEventKey k && !k.Echo && k.IsAction("ui_accept")) down = k.Pressed;
        else return;
        if (Disabled) return;
        AcceptEvent();
        Redraw = true;
        if (down) { _attempt = true; return; }
        if (!_attempt) return;
        _attempt = false;
        OnPressed();
    }

    /// <summary>A completed press: the toggle flips (Toggled), then Pressed.</summary>
    internal virtual void OnPressed()
    {
        if (ToggleMode) ButtonPressed = !_pressed;
        Fire("pressed");
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public bool Flat { get; set; }
    public bool ClipText { get; set; }

    internal virtual string Shown => Text;
    internal virtual float IconWidth => 0;

    internal override Vector2 MinSize()
    {
        var (l, t, r, b) = Style(Disabled ? "disabled" : "normal") is { } s ? (s.Margin(0), s.Margin(1), s.Margin(2), s.Margin(3)) : (0f, 0f, 0f, 0f);
        Vector2 text = Font.Measure(Shown, FontSize());
        if (ClipText) text.X = 0;
        return new(text.X + IconWidth + l + r, text.Y + t + b);
    }
}

public partial class CheckButton : Button
{
    public CheckButton() => ToggleMode = true;
    internal override float IconWidth => (IconOf(ButtonPressed ? "checked" : "unchecked")?.GetWidth() ?? 0) + (Text.Length > 0 ? GetThemeConstant("h_separation") : 0);
}

public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);
    private readonly PopupMenu _menu = new();
    private readonly List<Variant> _meta = new();

    public OptionButton()
    {
        AddChild(_menu, false, InternalMode.Front);
        _menu.IndexPressed += i => { if (i != Selected) { Select((int)i); Fire("item_selected", (long)Selected); } };
    }

    public int Selected { get; private set; } = -1;
    public bool FitToLongestItem { get; set; } = true;
    public int ItemCount => _menu.ItemCount;
    public event ItemSelectedEventHandler ItemSelected { add => Connect("item_selected", value); remove => Disconnect("item_selected", value); }

    public void AddItem(string label, int id = -1)
    {
        _menu.AddItem(label, id);
        _meta.Add(default);
        if (Selected < 0) Select(_menu.ItemCount - 1);
    }
    public string GetItemText(int idx) => _menu.GetItemText(idx);
    public void SetItemMetadata(int idx, Variant metadata) => _meta[idx] = metadata;
    public Variant GetItemMetadata(int idx) => _meta[idx];
    /// <summary>Chooses an item without a signal; -1 chooses none.</summary>
    public void Select(int idx)
    {
        Selected = idx >= 0 && idx < ItemCount ? idx : -1;
        Text = Selected < 0 ? "" : _menu.GetItemText(Selected);
    }

    /// <summary>
    /// The longest item is chosen by its number of characters, whereas Godot measures each item's
    /// width with the font, so a short item of wide glyphs can be passed over here.
    /// </summary>
    internal override string Shown => FitToLongestItem && ItemCount > 0 ? Enumerable.Range(0, ItemCount).Select(GetItemText).MaxBy(s => s.Length) : Text;
    /// <summary>
    /// A fixed 16 pixels is added for the arrow, whereas Godot adds the width of the theme's arrow
    /// icon.
    /// </summary>
    internal override float IconWidth => 16 + GetThemeConstant("h_separation");
    /// <summary>Pressing opens the list of choices.</summary>
    internal override void OnPressed() { base.OnPressed(); _menu.Popup(); }
}

public partial class Label : Control
{
    public Label()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public bool ClipText { get; set; }
    public int MaxLinesVisible { get; set; } = -1;

    internal override Vector2 MinSize()
    {
        int fs = FontSize(), spacing = GetThemeConstant("line_spacing");
        float line = Font.Measure("", fs).Y;
        string[] paras = Text.Split('\n');
        bool trims = ClipText || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming;
        if (AutowrapMode != TextServer.AutowrapMode.Off)
        {
            // Wrapped at the width the label has now; one line per paragraph before it has one.
            int lines = paras.Sum(p => Sz.X > 1 ? Math.Max(1, (int)MathF.Ceiling(Font.Measure(p, fs).X / Sz.X)) : 1);
            if (MaxLinesVisible >= 0) lines = Math.Min(lines, Math.Max(1, MaxLinesVisible));
            return new(1, trims ? line : lines * line + (lines - 1) * spacing);
        }
        float w = trims ? 1 : paras.Max(p => Font.Measure(p, fs).X);
        return new(w, paras.Length * line + (paras.Length - 1) * spacing);
    }
}

public partial class RichTextLabel : Control
{
    public string Text { get; set; } = "";
    public bool SelectionEnabled { get; set; }
}

public partial class LineEdit : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
        public static readonly StringName TextSubmitted = "text_submitted";
    }
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);
    private string _text = "";
    private bool _all;

    public LineEdit()
    {
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.Ibeam;
    }

    public string Text { get => _text; set { _text = value ?? ""; _all = false; } }
    public string PlaceholderText { get; set; } = "";
    public bool ClearButtonEnabled { get; set; }
    public event TextChangedEventHandler TextChanged { add => Connect("text_changed", value); remove => Disconnect("text_changed", value); }
    public event TextSubmittedEventHandler TextSubmitted { add => Connect("text_submitted", value); remove => Disconnect("text_submitted", value); }

    public void Clear() => Text = "";
    /// <summary>Selects the whole text, so what is typed next replaces it.</summary>
    public void SelectAll() => _all = _text.Length > 0;

    internal override Vector2 MinSize()
    {
        var (l, t, r, b) = Style("normal") is { } s ? (s.Margin(0), s.Margin(1), s.Margin(2), s.Margin(3)) : (0f, 0f, 0f, 0f);
        return new(l + r + FontSize(), Font.Measure("", FontSize()).Y + t + b);
    }

    /// <summary>Typing at the end of the text: characters, Backspace, and Enter to submit.</summary>
    internal override void BuiltInGuiInput(InputEvent e)
    {
        // Any key held with Ctrl, Alt or Meta is left unhandled in this stub, so Godot's editing
        // shortcuts (such as Ctrl+A) do nothing here.
        if (e is not InputEventKey { Pressed: true } k || k.CtrlPressed || k.AltPressed || k.MetaPressed) return;
        // Text changes only at its end: Left, Right, Home, End and Delete are accepted but change
        // nothing, unlike Godot, where they move the caret or delete the character after it.
        if (k.Keycode is Key.Enter or Key.KpEnter) Fire("text_submitted", _text);
        else if (k.Keycode == Key.Backspace && _text.Length > 0) Edit(_all ? "" : _text[..^1]);
        else if (k.Unicode >= 32 && k.Unicode != 127) Edit((_all ? "" : _text) + char.ConvertFromUtf32((int)k.Unicode));
        else if (k.Keycode is not (Key.Left or Key.Right or Key.Home or Key.End or Key.Delete or Key.Backspace)) return;
        AcceptEvent();
    }

    private void Edit(string text)
    {
        Text = text;
        Fire("text_changed", _text);
    }
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
    public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
    public TextureRect() => MouseFilter = MouseFilterEnum.Pass;
    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
    internal override Vector2 MinSize() => ExpandMode == ExpandModeEnum.KeepSize && Texture is { } t ? new(t.GetWidth(), t.GetHeight()) : Vector2.Zero;
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

/// <summary>Takes a stream and its settings; the stand-in plays no video, so no frame ever comes.</summary>
public partial class VideoStreamPlayer : Control
{
    private bool _playing;
    public VideoStream Stream { get; set; }
    public bool Expand { get; set; }
    public bool Loop { get; set; }
    public bool Paused { get; set; }
    public float VolumeDb { get; set; }
    public void Play() => _playing = Stream is not null;
    public void Stop() => _playing = false;
    public bool IsPlaying() => _playing;
    public Texture2D GetVideoTexture() => null;
}
