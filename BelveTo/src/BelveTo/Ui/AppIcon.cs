/*
 * Draws one catalogue app as a square tile: the app's picture once it has loaded, otherwise a
 * rounded backdrop with an arch in colours taken from the app. While visible, _Process asks the
 * shared picture store for the 192-pixel picture each frame. It stops asking once the picture
 * arrives, is reported broken, or the app has no icon. When the picture arrives it requests a
 * redraw, so _Draw switches from the fallback to the texture.
 */
using System.Linq;
using Godot;
using BelveTo.Core;
using NorreDex.Chrome;
using NorreDex.Ui;

namespace BelveTo.Ui;

/// <summary>One app's tile. A real illustration if it has one that has arrived; until then the
/// arch in its colours, which is a correct icon for every app there will ever be.</summary>
public partial class AppIcon : Control
{
    private readonly App _app;
    private readonly CatalogApp _a;
    private readonly Tint _tint;
    private Texture2D? _tex;

    public AppIcon() { }

    public AppIcon(App app, CatalogApp a, int size)
    {
        _app = app; _a = a;
        _tint = Tint.Of(a);
        // Square by construction; _Draw takes its corner radius and arch proportions from the
        // width alone.
        Size = CustomMinimumSize = new Vector2(size, size);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
    }

    /// <summary>Liveness comes and goes and cannot be pushed at every control that draws an icon —
    /// so these ask, and only while someone can see them (Visibility already means everyone says yes).</summary>
    public override void _Process(double delta)
    {
        if (_a.Icon == null) { SetProcess(false); return; }   // none, ever: the fallback is the answer
        if (!IsVisibleInTree()) return;
        _tex = _app.Pictures.Get(_a.Icon, 192);
        if (_tex != null) { SetProcess(false); QueueRedraw(); return; }   // arrived, or already was: once
        if (_app.Pictures.Broken(_a.Icon, 192)) SetProcess(false);        // it will not come back
    }

    public override void _Draw()
    {
        var size = Size;
        // Corner radius scales with width, so a 96-pixel tile rounds by about 22 pixels.
        float rad = size.X * 0.23f;
        var whole = new Rect2(Vector2.Zero, Size);
        if (_tex != null) { Glyphs.RoundedTexture(this, _tex, whole, rad); return; }
        Glyphs.Rounded(this, whole, _tint.Deep.Lerp(_tint.Main, 0.22f), rad);
        // The arch, smaller and fainter behind, as everywhere else — recognisably the same app.
        var arch = Glyphs.Arch(Size / 2 + new Vector2(0, size.X * 0.02f), size.X * 0.42f, size.X * 0.58f, 10);
        DrawColoredPolygon(arch, _tint.Main.Lerp(_tint.Light, 0.45f));
        // Appending the first point closes the outline; the stroke never drops below 1.2 pixels on
        // small tiles.
        DrawPolyline(arch.Append(arch[0]).ToArray(), _tint.Light.Lerp(Colors.White, 0.4f), Mathf.Max(1.2f, size.X * 0.025f), true);
        Glyphs.RoundedOutline(this, whole, UiLook.Ink(0.14f), 1, rad);
    }
}
