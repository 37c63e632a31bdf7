/*
 * Drives a full-alpha ColorRect whose shader paints the window frame. Restyle copies the theme's
 * colours, the translucency, the sidebar alpha, the light flag and the corner radius into shader
 * uniforms. It runs at construction, on every UiLook.Changed and whenever Maximised is set.
 * _Process only advances the shader's time, at the Fps cadence, and only while Motion is on and
 * the window is visible and not minimised.
 */
using System;
using Godot;
using NorreDex.Ui;

namespace NorreDex.Chrome
{
    /// <summary>
    /// The chrome's own backdrop - one shader tinted from the active
    /// theme's colours, breathing slowly at a capped frame rate. Sleeps
    /// while hidden or minimised.
    /// </summary>
    public partial class AmbientGlass : ColorRect
    {
        private readonly ShaderMaterial _mat;
        private float _t;
        private float _acc;

        /// <summary>Frames per second - 12, the slow calm breath; 0 holds
        /// still.</summary>
        public float Fps = 12f;

        /// <summary>False is a body using the look with no motion - the
        /// chrome breath never re-renders.</summary>
        public bool Motion = true;

        /// <summary>True for the demo outer frame. False for apps: the
        /// window is OPAQUE so the OS never re-composites a glass window
        /// over its wallpaper mid-drag. The look itself is unchanged.</summary>
        public bool Translucent = true;

        // A maximised window drops the rounded corners (radius 0).
        private bool _max;

        public AmbientGlass()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            Color = Colors.White;              // the shader needs full alpha
            _mat = new ShaderMaterial
            {
                Shader = GD.Load<Shader>("res://addons/norredex/chrome/ambient_glass.gdshader"),
            };
            Material = _mat;
            // The time starts at a random point between 0 and 1000, so separate instances begin at
            // different places in the shader's time.
            _t = GD.Randf() * 1000f;

            // The size uniform is sent only when the rect resizes; it is not set at construction.
            Resized += () => _mat.SetShaderParameter("size", Size);
            UiLook.Changed += Restyle;
            // Unsubscribing when the rect leaves the tree stops the static event from calling
            // Restyle on a removed rect.
            TreeExiting += () => UiLook.Changed -= Restyle;
            Restyle();
        }

        /// <summary>Sidebar width handed to the shader.</summary>
        public float SidebarWidth
        {
            set { _mat.SetShaderParameter("sidebar_w", value); }
        }

        public bool Maximised
        {
            // Setting Maximised re-runs the whole of Restyle so that the radius picks up the new
            // state.
            set { _max = value; Restyle(); }
        }

        /// <summary>Dims the ground (0 = the base look).</summary>
        public float Ambient
        {
            set { _mat.SetShaderParameter("ambient", value); }
        }

        /// <summary>Recolour to the active theme.</summary>
        public void Restyle()
        {
            _mat.SetShaderParameter("surface",
                new Vector3(UiLook.Deep.R, UiLook.Deep.G, UiLook.Deep.B));
            // Translucent is read only here, so a change to it takes effect at the next Restyle.
            float alpha = Translucent ? UiLook.GlassAlpha : 1f;
            // For the sidebar, an alpha of 0.8 gives 0.68, while 0.35 would give 0.23 and is
            // raised to the 0.3 floor.
            _mat.SetShaderParameter("alpha", alpha);
            // A translucent window gives the sidebar a little less alpha
            // than the rest; an OPAQUE window keeps it solid.
            _mat.SetShaderParameter("sidebar_alpha",
                Translucent ? Math.Max(0.3f, alpha - 0.12f) : 1f);
            // light or dark theme: the shader picks the contrast it needs
            _mat.SetShaderParameter("light", UiLook.Light ? 1f : 0f);
            // the real outer edges stay rounded; the maximised
            // window is a plain rectangle the screen clips.
            _mat.SetShaderParameter("radius", _max ? 0f : 8f);
            // the theme drives the glints' colour
            _mat.SetShaderParameter("hot",
                new Vector3(UiLook.Gold.R, UiLook.Gold.G, UiLook.Gold.B));
            // the uncommon glints wear the theme's cool colour
            _mat.SetShaderParameter("cool",
                new Vector3(UiLook.Cool.R, UiLook.Cool.G, UiLook.Cool.B));
        }

        public override void _Process(double delta)
        {
            // The breath (Motion off is a body using the look with no
            // breath) rides the Fps cadence.
            if (!Motion) return;
            // Returning here leaves _acc untouched, so time spent hidden or minimised is not added
            // to the breath.
            if (!IsVisibleInTree() || Glass.IsMinimised(GetWindow())) return;
            _acc += (float)delta;
            // With Fps at 0 the interval is infinite, so the breath never advances.
            if (_acc < 1f / Fps) return;
            // Adding the whole accumulated time keeps the breath moving at real-time speed
            // whatever the cadence.
            _t += _acc;
            _acc = 0f;
            _mat.SetShaderParameter("t", _t);
        }
    }
}
