/*
 * Shows one featured app at a time out of a list, tracked by an index. Set replaces the list while
 * trying to keep the current app. Go wraps the index, cross-fades the two picture layers, adds a
 * Doorway when the app has no cover, and rebuilds the column of words and buttons. Refresh then
 * updates the main button and the size or progress line. Tick is called with the frame delta: it
 * advances the fade, checks whether pictures have loaded, and moves to the next app after enough
 * idle time. The Picker draws one arch per app and calls Go when one is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using NorreDex.Gallery;
using NorreDex.Ui;
using BelveTo.Core;
using static NorreDex.Chrome.Glyphs;

namespace BelveTo.Ui;

/// <summary>
/// The top of the Store — one featured app at a time, big: its cover across the right of the
/// page, or a Doorway when it has none, with its listing over it. A picker of plain arches
/// lets you choose one, and the arrow keys step through them. Left alone, it moves on to the
/// next one by itself.
/// </summary>
public partial class Hero : Control
{
    private List<CatalogApp> _list = new();
    private readonly App _app;
    private readonly Layer _a, _b;            // two alpha'd copies to cross-fade
    private Doorway _door;                    // the Doorway for an app with no cover
    private readonly VBoxContainer _words;
    private readonly Picker _picker;
    private MainBtn _main;
    private Label _line;
    /// <summary>
    /// -1 means nothing is chosen yet, and Now returns null in that case.
    /// </summary>
    private int _at = -1;
    private float _mix = 1f;                  // 1 = all a
    /// <summary>
    /// Seconds spent idle on the current app. Go resets it to 0, and Tick only adds to it while
    /// idle.
    /// </summary>
    private float _wait;
    private bool _first = true;               // the first one shouldn't fade in over nothing

    public CatalogApp Now => _at < 0 || _at >= _list.Count ? null : _list[_at];
    public Tint Tint => Tint.Of(Now);
    public int Index => _at;

    public Hero() { }

    public Hero(App app)
    {
        _app = app;
        MouseFilter = MouseFilterEnum.Pass;

        // Child order matters: _a and _b sit at indices 0 and 1, so a Doorway moved to index 2
        // lands above them and below the words and picker added next.
        AddChild(_a = new Layer(app));
        AddChild(_b = new Layer(app));
        _words = Kit.Col();
        _words.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomLeft);
        _words.GrowVertical = GrowDirection.Begin;     // grows up, stays clear of the arches
        _words.OffsetLeft = 116; _words.OffsetRight = 676; _words.OffsetBottom = -34;
        AddChild(_words);
        _picker = new Picker(this);
        _picker.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight);
        AddChild(_picker);

        Resized += Place;
    }

    private void Place()
    {
        if (_door == null) return;           // a cover fills the Layer by itself
        // Example: a 1600×540 hero gives h = 450, so the Doorway's centre sits at x = 1184, and it
        // is centred vertically in the 450 below y = 56.
        float h = Size.Y - 90;
        _door.Size = PortalCard.Big(h, Size.X * 0.46f);
        _door.Position = new Vector2(Size.X * 0.74f - _door.Size.X / 2,
                                     56 + (h - _door.Size.Y) / 2);     // centred in the gap under the build strip
    }

    public void Set(List<CatalogApp> list)
    {
        // FindIndex returns -1 when the kept app is gone or nothing was showing, and Math.Max
        // turns that into 0.
        var keep = Now?.Id;                                // a refresh shouldn't kick you back to the first one
        _list = list;
        // Resetting to -1 stops Go from returning early when the kept app has the same index, so
        // the words are rebuilt from the new data.
        _at = -1;
        _picker.Count = list.Count;
        if (list.Count > 0)
            Go(Math.Max(0, list.FindIndex(x => x.Id == keep)));
    }

    /// <summary>Any index — out of range wraps. Rebuilds the layover words, moves the picker.</summary>
    public void Go(int i)
    {
        if (_list.Count == 0) return;
        // With 5 apps, Go(-1) gives 4 and Go(5) gives 0.
        i = (i + _list.Count) % _list.Count;
        // Reset before the same-index return, so choosing the current arch still restarts the idle
        // countdown.
        _wait = 0;
        if (i == _at) return;

        _at = i;
        var app = Now;
        var on = Tint;

        // Cross-fade from whatever was showing into this one — the atmosphere and the Doorway.
        _b.Copy(_a); _a.Show(app);
        // 0 starts a fade that Tick runs up to 1. The first app and reduced motion skip the fade.
        _mix = _first || _app.Hub.Settings.ReduceMotion ? 1 : 0;
        _first = false;
        // The old Doorway is always removed. A new one is made only when there is no cover.
        _door?.QueueFree(); _door = null;
        if (app.Cover == null)     // no cover to show, so a Doorway stands in for it
        {
            _door = new Doorway(on.Deep, on.Main, on.Light, Tint.Seed(app.Id))
            { Veil = app.ComingSoon ? 0.4f : 0, Shape = PortalCard.Shape,
              Still = _app.Hub.Settings.ReduceMotion };
            AddChild(_door);
            MoveChild(_door, 2);              // under the picker and the words, over the two atmospheres
            Place();
        }

        Kit.Clear(_words);
        var cat = _app.Hub.Catalog.Categories.Find(c => c.Id == app.Category)?.Name;
        var title = Kit.Title(app.Name, 46, true);
        var line = Kit.Text(app.Tagline, 17, 480, false, true);
        // A shadow lifts the words off the picture whatever colour is under them.
        foreach (Label l in new[] { title, line })
        {
            l.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.22f));
            l.AddThemeConstantOverride("shadow_outline_size", 7);
            l.AddThemeConstantOverride("shadow_offset_y", 1);
            l.AddThemeConstantOverride("shadow_offset_x", 0);
        }
        _line = Kit.Text("", 13, 500, bold: true);                 // the download size or its progress — beside the buttons
        _main = new MainBtn(_app, app, large: true);               // the whole app in one click — download, update, play
        var details = new Btn("Look inside", null, () => _app.OpenApp(app.Id), false, false, "", 52);
        details.AddThemeFontSizeOverride("font_size", 15);
        // Coming-soon apps read "No build yet" on ThisPC and "Coming soon" otherwise. Other apps
        // show their category name, or just "Featured" when the category id matches none.
        _words.AddChild(Kit.Text(
            app.ComingSoon ? _app.Hub.ThisPC ? "No build yet" : "Coming soon"
                           : cat == null ? "Featured" : $"Featured in {cat}",
            13, 600));
        // Index 0 is the label added just above, because the column was cleared first.
        _words.GetChild<Label>(0).AddThemeColorOverride("font_color", on.Button);
        _words.AddChild(title);
        _words.AddChild(Kit.Gap(0, 2));
        _words.AddChild(line);
        _words.AddChild(Kit.Gap(0, 20));
        var row = Kit.Row(12, _main, details);
        row.AddChild(Kit.Inset(_line, 6, 0, 0, 0));
        _words.AddChild(row);

        Refresh();
        _picker.At = i;
        _app.Rested();
    }

    /// <summary>From the store — the button's own words change as the state does, and the line under it with them.</summary>
    public void Refresh()
    {
        var a = Now;
        // _main is null until the first Go has built the words.
        if (a == null || _main == null) return;
        _main.Refresh();
        // NotInstalled shows the package size, Busy shows the progress text, and every other
        // state clears the line.
        var text = _app.Hub.StateOf(a) switch
        {
            AppState.NotInstalled  => Words.Bytes(a.Package.Size),   // the download this is about to be
            AppState.Busy          => _app.Progress(a.Id),
            _                      => ""
        };
        if (_line.Text != text) _line.Text = text;
    }

    /// <summary>From App — the fades and the slow rhythm.</summary>
    public void Tick(double dt)
    {
        // At 1.6 per second, a fade from 0 reaches 1 after 0.625 s.
        if (_mix < 1) _mix = Math.Min(1, _mix + (float)dt * 1.6f);   // settles inside a second
        // _a stays invisible until its texture exists, then shows at _mix.
        _a.Modulate = new Color(1, 1, 1, _a.HasPicture ? _mix : 0);
        // While _a's picture is still loading, _b stays fully opaque as a placeholder. Once _a is
        // ready, or has no usable picture, _b fades out as _mix rises.
        _b.Modulate = new Color(1, 1, 1, 1 - _mix * (_a.HasPicture || !_a.Wanted ? 1 : 0));
        // _b is hidden once the fade is done, unless _a is still waiting for a picture.
        _b.Visible = _mix < 1 || (!_a.HasPicture && _a.Wanted);

        // Pictures arrive later, so both layers are checked every tick until they have a texture.
        _a.Look(); _b.Look();

        // Hold still while the pointer or focus is somewhere in here, or the window isn't in front.
        bool idle = !new Rect2(GlobalPosition, Size).HasPoint(GetGlobalMousePosition())
                    && GetWindow().HasFocus()
                    && !_app.Hub.Settings.ReduceMotion
                    && !_app.HasDialog   // a dialog isn't the window — don't carousel behind it
                    && !(GetViewport().GuiGetFocusOwner() is { } f && IsAncestorOf(f));
        if (!idle) return;
        // A single app never rotates. After 11 idle seconds Go moves one step, wrapping from the
        // last app to the first, and resets _wait.
        if (_list.Count > 1 && (_wait += (float)dt) > 11) Go(_at + 1);
    }

    // ----

    /// <summary>One picture at a time across the right of the page, painted by
    /// <c>framed.gdshader</c> so that it fades into the panel at its edges.</summary>
    private sealed partial class Layer : Control
    {
        private readonly App _app;
        private readonly ShaderMaterial _mat;
        private MediaRef _m;
        private Texture2D _tex;
        public bool HasPicture => _tex != null;
        /// <summary>
        /// False when there is no cover or the 1920 picture is reported broken. Tick then stops
        /// holding _b opaque for it.
        /// </summary>
        public bool Wanted => _m != null && !_app.Pictures.Broken(_m, 1920);

        public Layer() { }

        public Layer(App app)
        {
            _app = app;
            MouseFilter = MouseFilterEnum.Ignore;
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            // Only the right strip — the words are always on the left, so
            // the picture never needs to be there behind them.
            AnchorLeft = 0.30f;
            var shader = GD.Load<Shader>("res://src/ui/framed.gdshader");
            Material = _mat = new ShaderMaterial { Shader = shader };
            _mat.SetShaderParameter("radius", .5f);
            _mat.SetShaderParameter("rim", 0f);          // no highlighted border colour
            _mat.SetShaderParameter("fade_left", .55f);  // dissolves into the panel
            _mat.SetShaderParameter("fade_bottom", .55f);
            _mat.SetShaderParameter("fade_top", .16f);
            // The shader is given the current size each time the layer is resized.
            Resized += () => _mat.SetShaderParameter("size", Size);
        }

        private void Use(Texture2D t)
        {
            _tex = t;
            // A null texture leaves the old "pic" parameter set. _Draw paints nothing while _tex
            // is null, so that picture isn't seen.
            if (t is { })
            {
                _mat.SetShaderParameter("pic", t);
                _mat.SetShaderParameter("pic_aspect", (float)t.GetWidth() / t.GetHeight());
            }
            QueueRedraw();
        }

        public void Show(CatalogApp a) { _m = a.Cover; Use(null); Look(); }
        public void Copy(Layer o) { _m = o._m; Use(o._tex); }    // what's showing now becomes this one's source, ready or not

        /// <summary>Picks up the picture once it has loaded.</summary>
        public void Look()
        {
            // Asks Pictures only while no texture is set. Once one arrives, it stops asking.
            if (_tex is null && _m is { } && _app.Pictures.Get(_m, 1920) is { } t) Use(t);
        }

        public override void _Draw()
        {
            // The shader paints the picture over this rect.
            if (_tex is { })
                DrawRect(new Rect2(Vector2.Zero, Size), Colors.White, filled: true);
        }
    }

    /// <summary>A plain arch per app — focusable, clickable, arrow-keyable, and a tooltip with the name.</summary>
    private sealed partial class Picker : Control
    {
        private readonly Hero _hero;
        private int _n, _now;

        public Picker() { }

        public Picker(Hero hero)
        {
            _hero = hero;
            FocusMode = FocusModeEnum.All;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            AccessibilityName = "Featured apps";
            FocusEntered += QueueRedraw; FocusExited += QueueRedraw;
        }

        /// <summary>
        /// Each arch takes 26 px, ending 32 px from the right edge. Example: 5 apps gives
        /// OffsetLeft = -162, a 130 px strip. The picker is hidden with fewer than two apps.
        /// </summary>
        public int Count { set { _n = value; Visible = value > 1; OffsetLeft = -32 - value * 26; OffsetRight = -32; OffsetTop = -78; OffsetBottom = -40; QueueRedraw(); } }
        public int At { set { _now = value; QueueRedraw(); } }

        public override void _Draw()
        {
            for (int i = 0; i < _n; i++)
            {
                // Arch i is centred at 26i + 13, so it fills the 26 px cell that the tooltip and
                // click code find with X / 26.
                var poly = Arch(new Vector2(i * 26 + 13, 19), 14, 22);
                if (i == _now) DrawColoredPolygon(poly, Look.Accent);
                DrawPolyline(poly.Append(poly[0]).ToArray(), i == _now ? Look.Accent : UiLook.Ink(.6f), 1.4f, true);
            }
            if (HasFocus()) RoundedOutline(this, new Rect2(Vector2.Zero, Size), Look.Accent, 2, 8);
        }

        public override string _GetTooltip(Vector2 p)
        {
            int i = (int)(p.X / 26);
            return i >= 0 && i < _n ? _hero._list[i].Name : "";
        }
        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } b)
            { AcceptEvent(); _hero.Go(Math.Clamp((int)(b.Position.X / 26), 0, _n - 1)); }
            else if (e is InputEventKey { Pressed: true, Keycode: Key.Left or Key.Right } k)
            { AcceptEvent(); _hero.Go(_now + (k.Keycode == Key.Left ? -1 : 1)); }
        }
    }
}
