/*
 * Shows an item's previews on a 16:9 stage with an optional row of thumbnails. The constructor
 * orders the media with videos first and builds the stage: an animated Doorway placeholder when
 * there is no media, otherwise a picture frame, a shader-masked muted video player, a status label
 * and the thumbnails. Go picks an entry and resets any playing video. Each frame, _Process updates
 * the status text and, for a video entry, starts playback once a local path is available. Frame
 * polls for its texture until one arrives, and Over draws the placeholder, play badge and
 * selection outline on top of each thumbnail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using NorreDex.Chrome;
using NorreDex.Gallery;
using NorreDex.Ui;
using BelveTo.Core;

namespace BelveTo.Ui;

public partial class Viewer : VBoxContainer
{
    private readonly App _app;
    private readonly List<MediaRef> _list;
    private readonly List<Frame> _thumbs = [];
    private readonly Control _stage;
    private readonly Frame _picture;
    private readonly VideoStreamPlayer _video;
    private readonly Label _wait;
    /// <summary>
    /// Index of the shown entry, always kept in range by Go.
    /// </summary>
    private int _at;
    /// <summary>
    /// Set once the current video's stream has been assigned; Go clears it so the next video is
    /// requested again.
    /// </summary>
    private bool _playing;

    public Viewer()
    {
    }

    public Viewer(App app, CatalogApp a)
    {
        _app = app;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddThemeConstantOverride("separation", 14);
        MouseFilter = MouseFilterEnum.Pass;
        // OrderBy is a stable sort, so videos come first and each group keeps its order, e.g.
        // [img1, vid, img2] becomes [vid, img1, img2].
        _list = [.. a.Preview.OrderBy(m => m.Kind == "video" ? 0 : 1)];
        // All is also true for an empty list, so an item with no previews still shows its cover;
        // the placeholder appears only when there is no cover either.
        if (_list.All(m => m.Kind == "video") && a.Cover != null) _list.Add(a.Cover);
        _stage = new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        _stage.Resized += () =>
        {
            // Keeps the stage at 16:9 by height, e.g. a width of 1600 gives 900; equal values are
            // skipped so the size is not set again needlessly.
            var h = MathF.Round(_stage.Size.X * 9 / 16);
            if (_stage.CustomMinimumSize.Y != h) _stage.CustomMinimumSize = new Vector2(0, h);
        };
        AddChild(_stage);
        if (_list.Count == 0)
        {
            var d = Tint.Of(a);
            var door = new Doorway(d.Deep, d.Main, d.Light, Tint.Seed(a.Id)) { Awake = true, Still = app.Hub.Settings.ReduceMotion, Shape = PortalCard.Shape };
            _stage.AddChild(door);
            _stage.Resized += () =>
            {
                var height = _stage.Size.Y + 10;
                door.Size = PortalCard.Big(height, _stage.Size.X * 0.9f);
                // Centres the door horizontally, and vertically within height, raised by 8 pixels.
                door.Position = new Vector2((_stage.Size.X - door.Size.X) / 2, -8 + (height - door.Size.Y) / 2);
            };
            // Leaves _picture, _video and _wait null; Go and _Process test _list.Count first and
            // never reach them.
            return;
        }

        _wait = Kit.Text("", 13, 450, muted: true);
        _wait.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
        _wait.GrowHorizontal = GrowDirection.Both;
        _picture = new Frame(app, 1600, 16);
        _picture.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _stage.AddChild(_picture);
        var mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://src/ui/framed.gdshader") };
        mat.SetShaderParameter("use_pic", 0f);
        // Starts at roughly 16:9 until the real video texture's aspect is known.
        mat.SetShaderParameter("pic_aspect", 1.7778f);
        mat.SetShaderParameter("radius", 16f);
        _video = new VideoStreamPlayer { Expand = true, Loop = true, VolumeDb = -80, Visible = false, MouseFilter = MouseFilterEnum.Ignore, Material = mat };
        _video.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _video.Resized += () => mat.SetShaderParameter("size", _video.Size);
        _stage.AddChild(_video);
        // Added last so the status text draws above both the picture and the video.
        _stage.AddChild(_wait);
        if (_list.Count > 1)
        {
            var row = Kit.Flow(10);
            for (var i = 0; i < _list.Count; i++)
            {
                // Copies the index so each Choose closure keeps its own value rather than the
                // loop's final one.
                var k = i;
                var vid = _list[i].Kind == "video";
                var f = new Frame(app, 320, 8)
                {
                    CustomMinimumSize = new Vector2(112, 63), FocusMode = FocusModeEnum.All,
                    MouseFilter = MouseFilterEnum.Pass, MouseDefaultCursorShape = CursorShape.PointingHand,
                    Choose = () => Go(k), Clip = vid, AccessibilityName = vid ? "Clip" : $"Picture {i + 1}"
                };
                // Video thumbnails show the cover with a play badge, since Clip is set.
                f.Show(vid ? a.Cover : _list[i]);
                _thumbs.Add(f);
                row.AddChild(f);
            }

            AddChild(row);
        }

        Go(0);
    }

    public void Go(int i)
    {
        if (_list.Count == 0) return;
        // Wraps the index, e.g. with 3 entries -1 becomes 2 and 3 becomes 0.
        _at = (i + _list.Count) % _list.Count;
        _video.Stop();
        _video.Stream = null;
        _video.Visible = false;
        _playing = false;
        // Video entries pass null, which clears the picture and stops its polling.
        _picture.Show(_list[_at].Kind == "image" ? _list[_at] : null);
        for (var j = 0; j < _thumbs.Count; j++) _thumbs[j].Chosen = j == _at;
    }

    public override void _Process(double delta)
    {
        if (_list.Count == 0)
        {
            // Only the placeholder case reaches this, so per-frame work is turned off for good.
            SetProcess(false);
            return;
        }

        if (!IsVisibleInTree())
        {
            // Pauses a hidden video; the Paused line below resumes it once the panel is visible
            // again.
            if (_video.IsPlaying()) _video.Paused = true;
            return;
        }

        var m = _list[_at];
        // Empty once an image is loaded or a video is playing; otherwise it shows "Loading…" while
        // the hub is online, checking or ThisPC, and the offline notice if not.
        var text = m.Kind == "image" ? _picture.Here ? "" : _app.Hub.Online || _app.Hub.Checking || _app.Hub.ThisPC ? "Loading…" : "This preview needs an internet connection." : _playing ? "" : _app.Hub.Online || _app.Hub.Checking || _app.Hub.ThisPC ? "Loading…" : "This preview needs an internet connection.";
        if (_wait.Text != text) _wait.Text = text;
        if (m.Kind != "video") return;
        _video.Paused = !_app.Watched;
        // Media.Get is polled every frame until it gives a path; once playing, it is no longer
        // asked.
        var path = !_playing ? _app.Hub.Media.Get(m) : null;
        if (path == null) return;
        _video.Stream = new VideoStreamTheora { File = path };
        _video.Visible = true;
        _playing = true;
        _video.Play();
        // The aspect is set only on the frame playback starts, and a texture with zero height
        // leaves the previous value.
        if (_video.GetVideoTexture() is { } vt && vt.GetHeight() > 0)
            ((ShaderMaterial)_video.Material).SetShaderParameter("pic_aspect", (float)vt.GetWidth() / vt.GetHeight());
    }

    private sealed partial class Frame : Control
    {
        public System.Action Choose;
        public bool Clip;
        private readonly App _app;
        private readonly int _width;
        private readonly ShaderMaterial _mat;
        private readonly Over _over;
        private MediaRef _m;
        private Texture2D _tex;
        private bool _chosen;

        public Frame()
        {
        }

        /// <summary>
        /// Width is the size asked of Pictures; the picture is drawn through framed.gdshader,
        /// rounded by radius, with Over on top as a child that lets the mouse through.
        /// </summary>
        public Frame(App app, int width, int radius)
        {
            _app = app; _width = width;
            Material = _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://src/ui/framed.gdshader") };
            _mat.SetShaderParameter("radius", (float)radius);
            _mat.SetShaderParameter("use_pic", 1f);
            _over = new Over { Of = this, MouseFilter = MouseFilterEnum.Ignore };
            _over.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(_over);
            Resized += Fit;
        }

        /// <summary>
        /// Becomes true once a texture has arrived; Over uses it to decide whether to draw the
        /// placeholder.
        /// </summary>
        public bool Here => _tex != null;
        public bool Chosen { set
        {
            _chosen = value;
            _over.QueueRedraw();
            // Unchosen thumbnails are dimmed to 62% alpha; Over reads this alpha to decide whether
            // to draw the outline.
            SelfModulate = new Color(1, 1, 1, value ? 1f : 0.62f);
        } }

        public void Show(MediaRef m)
        {
            _m = m;
            _tex = null;
            // A null media reference switches polling off, so nothing is ever loaded.
            SetProcess(m != null);
            QueueRedraw();
        }

        public override void _Process(double delta)
        {
            // Polls only while visible and stops after the first texture.
            if (!IsVisibleInTree() || _app.Pictures.Get(_m, _width) is not { } t) return;
            _tex = t;
            SetProcess(false);
            _mat.SetShaderParameter("pic", t);
            _mat.SetShaderParameter("pic_aspect", (float)t.GetWidth() / t.GetHeight());
            QueueRedraw();
            _over.QueueRedraw();
        }

        public override void _Draw()
        {
            if (_tex != null) DrawRect(new Rect2(Vector2.Zero, Size), Colors.White);
        }

        public override void _GuiInput(InputEvent e)
        {
            // Frames without a Choose callback, such as the main picture, ignore input.
            if (Choose == null) return;
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } ||
                e.IsActionPressed("ui_accept"))
            {
                // Consumes the event before the callback runs, so it does not propagate further.
                AcceptEvent();
                Choose();
            }
        }

        private void Fit()
        {
            _mat.SetShaderParameter("size", Size);
        }
    }

    private sealed partial class Over : Control
    {
        public Frame Of;

        public override void _Draw()
        {
            // Draws nothing for frames that are not thumbnails.
            if (Of?.Choose == null) return;
            var r = new Rect2(Vector2.Zero, Size);
            if (!Of.Here) Glyphs.Rounded(this, r, UiLook.Ink(0.06f), 8);
            if (Of.Clip)
            {
                DrawCircle(Size / 2, 14, new Color(0, 0, 0, 0.55f));
                Glyphs.Draw(this, Glyphs.G.Play, Size / 2 + new Vector2(1, 0), 13, Colors.White, 1.6f);
            }

            // Outlines the chosen thumbnail, or a focused one, which gets the accent colour.
            if (Of.SelfModulate.A > 0.99f || Of.HasFocus())
                Glyphs.RoundedOutline(this, r.Grow(2), Of.HasFocus() ? Look.Accent : UiLook.Ink(0.8f), 2, 10);
        }
    }
}
