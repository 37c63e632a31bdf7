/*
 * Draws a shader-driven doorway control. The constructor loads one shared shader and gives each
 * instance its own material, seeded with colours and a time offset. Property setters push the
 * picture, veil, shape and focus straight into shader uniforms. Each frame, _Process eases a life
 * value toward Awake, smooths it and advances time. For the portal shape it also eases the pointer
 * position across the padded inner area.
 */
using System;
using Godot;

namespace NorreDex.Gallery;

/// A DOORWAY. An arch/portal/frame of cool light standing in front of its
/// thing: the darkness gathers behind it, the frame glows, and light pours
/// out when someone is there.
///
/// Ambient by design and BY DEFAULT:
///   • Awake wakes it without a hover. It stirs when someone is there and
///     sleeps again afterwards, so a whole village of them costs nothing
///     until you look.
///   • a portal warps the picture toward the cursor while awake.
/// The picture is the WORD's image; a pic-less doorway is its colour through
/// the same life.
public partial class Doorway : Control
{
    /// <summary>
    /// The inset in pixels on every side; it is sent to the shader and subtracted twice from Size
    /// when mapping the pointer.
    /// </summary>
    public const float Pad = 26f;
    /// <summary>
    /// This field is static, so switching it off stops pointer tracking for every doorway at once.
    /// </summary>
    public static bool Motion = true;

    /// <summary>
    /// It is loaded on the first construction and then shared, while each instance keeps its own
    /// ShaderMaterial so their uniforms stay independent.
    /// </summary>
    static Shader _shader;
    private readonly ShaderMaterial _mat;
    Texture2D _picture;
    float _life, _t;
    Vector2 _mouse = new(0.5f, 0.5f), _seen = new(0.5f, 0.5f);
    public bool Awake, Still;
    Form _shape;
    public float Life => _life;

    public enum Form
    {
        Arch,
        Frame,
        Portal,
    }

    public Doorway(): this(new Color(0.07f, 0.04f, 0.19f), new Color(0.54f, 0.42f, 1f),
                           new Color(0.45f, 0.85f, 1f), 0f)
    { }

    public Doorway(Color deep, Color main, Color light, float seed)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _shader ??= GD.Load<Shader>("res://addons/norredex/gallery/doorway.gdshader");
        _mat = new ShaderMaterial { Shader = _shader };
        Material = _mat;
        // For example, a seed of 0.5 starts this doorway's clock at 20 seconds.
        _t = seed * 40f;                  // each word starts somewhere different
        _mat.SetShaderParameter("pad", Pad);
        _mat.SetShaderParameter("deep", deep);
        _mat.SetShaderParameter("hue", main);
        _mat.SetShaderParameter("glow", light);
        _mat.SetShaderParameter("seed", seed);
        _mat.SetShaderParameter("t", _t);
        Resized += SyncSize;
    }

    void SyncSize() { _mat.SetShaderParameter("size", Size); QueueRedraw(); }

    public Texture2D Picture
    {
        get => _picture;
        set
        {
            if (_picture == value) return;
            _picture = value;
            _mat.SetShaderParameter("pic", value);
            // The pic_aspect value only changes when a picture is set, and Math.Max guards against
            // a zero height; an 800x600 picture gives about 1.333.
            _mat.SetShaderParameter("has_pic", value == null ? 0f : 1f);
            if (value != null) _mat.SetShaderParameter("pic_aspect",
                (float)value.GetWidth() / Math.Max(1, value.GetHeight()));
        }
    }
    public float Veil { set => _mat.SetShaderParameter("veil", value); }
    public Form Shape
    {
        get => _shape;
        set { _shape = value; _mat.SetShaderParameter("shape", (int)value); }
    }
    public bool Focused { set => _mat.SetShaderParameter("focus", value ? 1f : 0f); }

    // The shader draws over the whole card, so this just declares the area.
    public override void _Draw()
    {
        _mat.SetShaderParameter("size", Size);
        DrawRect(new Rect2(Vector2.Zero, Size), Colors.White);
    }

    public override void _Process(double delta)
    {
        var target = Awake ? 1f : 0f;
        // Tracking keeps a sleeping portal running while its rect overlaps the viewport.
        bool tracking = Shape == Form.Portal && !Still && Motion
            && GetGlobalRect().Intersects(GetViewportRect());
        // This reads as (life at target and (asleep without tracking, or Still)) or hidden, so an
        // awake doorway that is not still keeps animating.
        if (Life == target && (target == 0f && !tracking || Still) || !IsVisibleInTree())
            return;                          // settled or hidden: zero cost

        // The clamp stops a frame hitch from jumping life or time; waking takes about 0.22 s
        // (1/4.5) and sleeping about 0.38 s.
        float dt = Math.Min((float)delta, 0.1f);
        // Stir as someone approaches, drowse when they go.
        _life = Mathf.MoveToward(_life, target, dt * (Awake ? 4.5f : 2.6f));
        // Smoothstep the stir so it stirs, it does not switch.
        _mat.SetShaderParameter("life", Life * Life * (3f - 2f * Life) * (Still ? 0.6f : 1f));
        // A still doorway freezes its time and pointer here, and its life shows at 60%.
        if (Still) return;
        _t += dt;
        _mat.SetShaderParameter("t", _t);

        // The mouse warps the picture only while someone is there; the lens
        // eases toward the latest position instead of jumping to it.
        var inner = Size - new Vector2(Pad, Pad) * 2f;
        // This maps the pointer to 0..1 across the inner area: with a width of 252 the inner width
        // is 200, so x = 126 gives 0.5. While asleep it keeps the last seen point.
        if (Awake) _seen = ((GetLocalMousePosition() - new Vector2(Pad, Pad)) / inner).Clamp(Vector2.Zero, Vector2.One);
        // The easing does not depend on frame rate: at 60 fps it closes about 11% of the gap per
        // frame.
        _mouse = _mouse.Lerp(_seen, 1f - Mathf.Exp(-dt * 7f));
        _mat.SetShaderParameter("mouse", _mouse);
    }
}
