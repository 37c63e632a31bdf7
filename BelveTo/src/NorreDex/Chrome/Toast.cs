/*
 * Shows a short message card at the top centre of the window, with an optional action button, and
 * hides it again after a delay. Each Show call fills in the text and button, resizes and centres
 * the card, then starts a fresh timer. Only the newest timer may hide the card, so a later Show is
 * never cut short by an earlier one. Restyle runs at construction and on every UiLook.Changed.
 */
using System;
using Godot;
using NorreDex.Ui;
using static NorreDex.Ui.UiLook;

namespace NorreDex.Chrome;

/// A transient ribbon card for errors and status ("Export failed — try again").
public partial class Toast : PanelContainer
{
    private readonly Label _text;
    private readonly Button _action;
    private Action _onAction;
    /// <summary>
    /// Timer from the latest Show; older timers compare against it and do nothing.
    /// </summary>
    private SceneTreeTimer _timer;

    public Toast()
    {
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop);
        GrowHorizontal = GrowDirection.Both;
        OffsetTop = 12;
        var inner = new HBoxContainer();
        inner.AddThemeConstantOverride("separation", 12);
        AddChild(inner);
        _text = new Label { VerticalAlignment = VerticalAlignment.Center };
        inner.AddChild(_text);
        _action = new Button { ThemeTypeVariation = "FlatButton", Visible = false, FocusMode = FocusModeEnum.None };
        // Hiding first lets a callback that calls Show again leave the card visible.
        _action.Pressed += () => { Visible = false; _onAction?.Invoke(); };
        inner.AddChild(_action);
        UiLook.Changed += Restyle;
        // UiLook.Changed is static, so without this a removed card would still be restyled.
        TreeExiting += () => UiLook.Changed -= Restyle;
        Restyle();
    }

    private void Restyle()
    {
        var box = UiLook.Box(Raised(0.97f), radius: 16, border: Ink(0.10f), width: 1);
        box.ContentMarginLeft = box.ContentMarginRight = 16;
        box.ContentMarginTop = box.ContentMarginBottom = 7;
        box.ShadowColor = new Color(0, 0, 0, UiLook.Light ? 0.12f : 0.40f);
        box.ShadowSize = 12;
        box.ShadowOffset = new Vector2(0, 3);
        AddThemeStyleboxOverride("panel", box);
        _text.AddThemeFontOverride("font", Body(550));
        _text.AddThemeFontSizeOverride("font_size", 12);
        _action.AddThemeColorOverride("font_color", Gold);
        _action.AddThemeColorOverride("font_hover_color", Gold);
        _action.AddThemeFontSizeOverride("font_size", 12);
    }

    /// Shows the toast. `action`/`onAction` adds a button (e.g. a Retry) and keeps the card up
    /// for at least six seconds; `centreShift` moves the card's centre sideways.
    public void Show(string message, string action = null, Action onAction = null,
                     double seconds = 3.5, float centreShift = 0)
    {
        _text.Text = message;
        _action.Visible = action != null;
        _action.Text = action ?? "";
        _onAction = onAction;
        Visible = true;
        ResetSize();
        // ResetSize shrinks the card to the new text; half the width each side of the anchor
        // centres it, e.g. width 200 and shift 40 give offsets -60 and 140.
        OffsetLeft = -Size.X / 2 + centreShift;
        OffsetRight = Size.X / 2 + centreShift;
        // With a button, 3.5 becomes 6.0, while 8 stays 8.
        var t = GetTree().CreateTimer(action != null ? Math.Max(seconds, 6.0) : seconds);
        _timer = t;
        t.Timeout += () => { if (_timer == t) Visible = false; };
    }
}
