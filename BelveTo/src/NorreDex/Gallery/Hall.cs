/*
 * Paints an animated backdrop into a small offscreen viewport and stretches that viewport's
 * texture over the whole control. Fit sizes the viewport to a sixth of the control whenever it
 * resizes. Colours only records target colours. At the Fps cadence, _Process eases the current
 * colours toward those targets, sends colours, time and drift to the shader and has the viewport
 * render one frame. With Motion off, the wall stops rendering once its colours have settled and
 * neither size nor drift has changed.
 */
using System;
using Godot;

namespace NorreDex.Gallery
{
    /// <summary>
    /// The app's gallery backdrop, serving every theme. Frames are drawn
    /// small (a sixth of the window) by the hall shader and scaled up to
    /// fill it. Colours crossfade rather than cut - the theme transition
    /// is a dissolve. Drift pans the patterns themselves.
    /// </summary>
    public partial class Hall : Control
    {
        // The wall is drawn at a sixth of its size and scaled up - the
        // colour, not the detail, is what reads as a wall.
        private const int Shrink = 6;
        private readonly SubViewport _small;
        private readonly ColorRect _paint;
        private readonly ShaderMaterial _mat;
        private Color _deep, _main, _light, _toDeep, _toMain, _toLight;
        /// <summary>
        /// The shader's time value; it starts at 300 and advances only while Motion is on.
        /// </summary>
        private float _t = 300f;
        private float _wait = 0f;
        private float _drift = 0f;
        /// <summary>
        /// Starts at -1 so that it differs from the initial drift of 0.
        /// </summary>
        private float _drawnDrift = -1f;
        private bool _fresh = true;     // the wall draws once before it sleeps

        /// <summary>
        /// Frames per second - default fifteen. A Surface lowering
        /// it trades backdrop motion for its own CPU; nothing else
        /// changes, the wall still reads.
        /// </summary>
        public float Fps = 15f;

        /// <summary>Showcases retune the wall without rebuilding it.</summary>
        public float Drift
        {
            // The value is stored divided by 900, so setting 9 reaches the shader as 0.01; a
            // changed value wakes a still wall because _Process compares it with _drawnDrift.
            set { _drift = value / 900f; }
        }

        /// <summary>
        /// False for a demo page that holds still: the wall draws once
        /// and then spends nothing, where the default keeps breathing.
        /// </summary>
        public bool Motion = true;

        public Hall() : this(new Color(0.07f, 0.04f, 0.19f, 1),
                             new Color(0.54f, 0.42f, 1, 1),
                             new Color(0.45f, 0.85f, 1, 1)) { }

        public Hall(Color deep, Color main, Color light)
        {
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            MouseFilter = MouseFilterEnum.Ignore;      // the wall never blocks a click

            // Current and target colours start out equal, but _settled starts false, so the first
            // tick finds them zero apart, settles at once and still renders.
            _toDeep = deep; _toMain = main; _toLight = light;
            (_deep, _main, _light) = (deep, main, light);
            _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://addons/norredex/gallery/hall.gdshader") };

            // The viewport starts at 16 by 16 with rendering disabled; Fit gives it its real size
            // and _Process triggers each render.
            _small = new SubViewport
            {
                Disable3D = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
                GuiDisableInput = true,
                Size = new Vector2I(16, 16),
            };
            _paint = new ColorRect { Material = _mat };
            _small.AddChild(_paint);
            AddChild(_small);

            var shown = new TextureRect
            {
                Texture = _small.GetTexture(),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                TextureFilter = CanvasItem.TextureFilterEnum.Linear,   // smooth blow-up
                MouseFilter = MouseFilterEnum.Ignore,
            };
            shown.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(shown);

            Resized += Fit;
        }

        /// <summary>
        /// Hand the wall colours. The change composites through the
        /// sixth-resolution pass at the wall's own frame rate - a
        /// background, not an animation.
        /// </summary>
        public void Colours(Color deep, Color main, Color light)
        {
            // Handing over the same target again changes nothing, so a settled wall stays asleep.
            if (_toDeep == deep && _toMain == main && _toLight == light) return;
            _toDeep = deep;
            _toMain = main;
            _toLight = light;
            // Clearing _settled restarts the easing from whatever colours are current, so a change
            // made mid-fade blends on from there.
            _settled = false;
        }

        private void Fit()
        {
            // For example, a 1200 by 720 control gives a 200 by 120 viewport, and any side under
            // 96 pixels clamps to 16.
            Vector2I small = new Vector2I(Math.Max(16, (int)Size.X / Shrink),
                                          Math.Max(16, (int)Size.Y / Shrink));
            _small.Size = small;
            _paint.Size = small;
            // The aspect ratio uses the full control size; Math.Max keeps a zero height from
            // dividing by zero.
            _mat.SetShaderParameter("aspect", Size.X / Math.Max(1f, Size.Y));
            _fresh = true;          // a size change draws the wall again
        }

        // How far apart two colours are: below the settle tolerance the
        // colours snap to their target, then sleep.
        private static float Apart(Color a, Color b)
            => Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);

        private bool _settled = false;   // colours standing at their target

        public override void _Process(double delta)
        {
            _wait += (float)delta;
            // While the control is hidden, _wait keeps growing; the 0.2 clamp below stops the
            // first visible tick from taking a large step.
            if (_wait < 1f / Fps || !IsVisibleInTree()) return;
            float dt = Math.Min(_wait, 0.2f);
            _wait = 0;

            // Asleep: a still wall whose colours stand at their target and
            // that is already drawn is not redrawn - a background has no
            // business costing the app while it waits.
            if (!Motion && _settled && !_fresh && _drift == _drawnDrift) return;

            if (!_settled)
            {
                // This easing does not depend on frame rate: at 15 fps, dt is about 0.067 and k is
                // about 0.19, so each tick closes about a fifth of the gap; at the 0.2 cap, k is
                // about 0.47.
                float k = 1f - Mathf.Exp(-dt * 3.2f);
                _deep = _deep.Lerp(_toDeep, k);
                _main = _main.Lerp(_toMain, k);
                _light = _light.Lerp(_toLight, k);
                // within tolerance the colours snap exactly to their
                // target, so the wall never sleeps visibly short of it.
                if (Apart(_deep, _toDeep) + Apart(_main, _toMain) + Apart(_light, _toLight) < 0.01f)
                {
                    (_deep, _main, _light) = (_toDeep, _toMain, _toLight);
                    _settled = true;
                }
            }
            // With Motion off, time stands still, so a redraw only shows changes in colour, size
            // or drift.
            if (Motion) _t += dt;
            // Recording the drift that was sent lets the sleep test detect a later Drift change.
            _drawnDrift = _drift;
            _mat.SetShaderParameter("deep", _deep);
            _mat.SetShaderParameter("hue", _main);
            _mat.SetShaderParameter("glow", _light);
            _mat.SetShaderParameter("t", _t);
            _mat.SetShaderParameter("drift", _drift);
            // Once renders the small viewport a single time, so the wall redraws only on ticks
            // that reach this line.
            _small.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
            _fresh = false;
        }
    }
}
