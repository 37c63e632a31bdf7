/*
 * Stand-in for the Godot engine: resources. Themes and style boxes keep what they are given (the
 * layout reads margins and constants back); fonts measure text with a plain per-character width;
 * images know their size from the file's header (PNG, JPEG, WebP) and keep pixels only when set
 * one by one; textures know their size; shaders keep their code; ResourceLoader loads .gdshader,
 * image and font files from res:// and gives null, with Godot's error, for a missing one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Godot.Collections;

namespace Godot;

public partial class Theme : Resource
{
    private readonly System.Collections.Generic.Dictionary<(string Kind, string Type, string Name), object> _items = new();
    private readonly System.Collections.Generic.Dictionary<string, string> _bases = new();

    public Font DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;

    public void SetColor(StringName name, StringName themeType, Color color) => _items[("color", themeType, name)] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => _items[("constant", themeType, name)] = constant;
    public void SetFont(StringName name, StringName themeType, Font font) => _items[("font", themeType, name)] = font;
    public void SetFontSize(StringName name, StringName themeType, int fontSize) => _items[("font_size", themeType, name)] = fontSize;
    public void SetIcon(StringName name, StringName themeType, Texture2D texture) => _items[("icon", themeType, name)] = texture;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _items[("stylebox", themeType, name)] = texture;
    public void SetTypeVariation(StringName themeType, StringName baseType) => _bases[themeType] = baseType;

    internal object Get(string kind, string type, string name) => _items.GetValueOrDefault((kind, type, name));
    internal string BaseOf(string variation) => _bases.GetValueOrDefault(variation);

    /// <summary>The constants of Godot's default theme that the layout reads.</summary>
    internal static int DefaultConstant(string type, string name) => (type, name) switch
    {
        ("HBoxContainer" or "VBoxContainer" or "BoxContainer", "separation") => 4,
        ("GridContainer" or "HFlowContainer" or "VFlowContainer" or "FlowContainer", "h_separation" or "v_separation") => 4,
        ("Label", "line_spacing") => 3,
        ("CheckButton" or "CheckBox" or "Button" or "OptionButton", "h_separation") => 4,
        _ => 0,
    };
}

public static class ThemeDB
{
    public static Font FallbackFont { get; set; } = new Font();
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
    /// <summary>A side's content margin; an unset one (negative) is the style's own, as in Godot.</summary>
    internal float Margin(int side)
    {
        float m = side switch { 0 => ContentMarginLeft, 1 => ContentMarginTop, 2 => ContentMarginRight, _ => ContentMarginBottom };
        return m >= 0 ? m : OwnMargin;
    }
    internal virtual float OwnMargin => 0;
}

public partial class StyleBoxEmpty : StyleBox { }

public partial class StyleBoxFlat : StyleBox
{
    private int _border;
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public Vector2 ShadowOffset { get; set; }
    public int ShadowSize { get; set; }
    public bool AntiAliasing { get; set; } = true;
    public bool DrawCenter { get; set; } = true;
    internal int CornerRadius { get; private set; }
    internal float ExpandMargin { get; private set; }
    public void SetBorderWidthAll(int width) => _border = width;
    public void SetCornerRadiusAll(int radius) => CornerRadius = radius;
    public void SetExpandMarginAll(float size) => ExpandMargin = size;
    internal override float OwnMargin => _border;
}

public partial class StyleBoxLine : StyleBox
{
    public Color Color { get; set; }
    public int Thickness { get; set; } = 1;
    public float GrowBegin { get; set; } = 1;
    public float GrowEnd { get; set; } = 1;
}

public partial class Font : Resource
{
    public Array<Font> Fallbacks { get; set; } = new();

    /// <summary>Text measured as the stand-in's one face: 0.56 of the size a character, 1.2 a line.</summary>
    internal static Vector2 Measure(string text, int fontSize) =>
        new(MathF.Ceiling((text?.Length ?? 0) * fontSize * 0.56f), MathF.Ceiling(fontSize * 1.2f));

    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        Vector2 s = Measure(text, fontSize);
        return width > 0 ? new(MathF.Min(s.X, width), s.Y) : s;
    }
    public float GetAscent(int fontSize = 16) => MathF.Round(fontSize * 0.95f);
    public float GetDescent(int fontSize = 16) => MathF.Round(fontSize * 0.25f);
}

public partial class FontFile : Font
{
    internal string Path;
    public TextServer.FontAntialiasing Antialiasing { get; set; } = TextServer.FontAntialiasing.Gray;
    public TextServer.Hinting Hinting { get; set; } = TextServer.Hinting.Light;
    /// <summary>
    /// Only checks that the file exists and records its path, so a file that is not a valid font
    /// still gives Ok, where Godot reports an error on parsing.
    /// </summary>
    public Error LoadDynamicFont(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) { GD.PushError($"Cannot open font from file: {path}."); return Error.FileNotFound; }
        Path = file;
        return Error.Ok;
    }
}

public partial class FontVariation : Font
{
    public Font BaseFont { get; set; }
    public int SpacingGlyph { get; set; }
    public Dictionary VariationOpentype { get; set; } = new();
}

public partial class TextServer : RefCounted
{
    public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
    public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
    [Flags] public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, SkipLastLine = 16 }
    public enum Direction { Auto, Ltr, Rtl, Inherited }
    public enum Orientation { Horizontal, Vertical }
    public enum FontAntialiasing { None, Gray, Lcd }
    public enum Hinting { None, Light, Normal }

    /// <summary>An OpenType tag from its four letters ("wght" for weight), as the text server packs it.</summary>
    public long NameToTag(string name)
    {
        long tag = 0;
        foreach (char c in (name + "    ")[..4]) tag = (tag << 8) | (byte)c;
        return tag;
    }
}

public static class TextServerManager
{
    private static readonly TextServer Primary = new();
    public static TextServer GetPrimaryInterface() => Primary;
}

public partial class Texture : Resource { }

public partial class Texture2D : Texture
{
    internal int W, H;
    internal Texture2D() { }
    public virtual int GetWidth() => W;
    public virtual int GetHeight() => H;
}

public partial class ImageTexture : Texture2D
{
    public static ImageTexture CreateFromImage(Image image) => new() { W = image.GetWidth(), H = image.GetHeight() };
    public void SetSizeOverride(Vector2I size) { W = size.X; H = size.Y; }
}

public partial class GradientTexture2D : Texture2D
{
    public Gradient Gradient { get; set; }
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
    public int Width { get => W; set => W = value; }
    public int Height { get => H; set => H = value; }
    public GradientTexture2D() { W = 64; H = 64; }
    public enum FillEnum { Linear, Radial, Square }
}

public partial class ViewportTexture : Texture2D
{
    private readonly Viewport _of;
    internal ViewportTexture(Viewport of) => _of = of;
    public override int GetWidth() => (int)_of.VisibleSize.X;
    public override int GetHeight() => (int)_of.VisibleSize.Y;
}

public partial class Gradient : Resource
{
    public float[] Offsets { get; set; } = [0, 1];
    public Color[] Colors { get; set; } = [new(0, 0, 0), new(1, 1, 1)];
    public void SetColor(int point, Color color) => Colors[point] = color;
    public void AddPoint(float offset, Color color)
    {
        int at = System.Array.FindIndex(Offsets, o => o > offset);
        if (at < 0) at = Offsets.Length;
        var offs = new List<float>(Offsets); offs.Insert(at, offset);
        var cols = new List<Color>(Colors); cols.Insert(at, color);
        Offsets = offs.ToArray(); Colors = cols.ToArray();
    }
}

public partial class Image : Resource
{
    public enum Format { L8, La8, R8, Rg8, Rgb8, Rgba8 }
    public enum Interpolation { Nearest, Bilinear, Cubic, Trilinear, Lanczos }
    private int _w, _h;
    private bool _mipmaps;
    private byte[] _pixels;

    /// <summary>
    /// The format is ignored, so every format takes 4 bytes a pixel, where Godot sizes the buffer
    /// by format (one byte a pixel for L8).
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _w = width, _h = height, _mipmaps = useMipmaps, _pixels = new byte[width * height * 4] };

    public bool IsEmpty() => _w == 0 || _h == 0;
    public int GetWidth() => _w;
    public int GetHeight() => _h;
    /// <summary>The bytes the pixels take as RGBA8, a third more with mipmaps.</summary>
    public long GetDataSize() => (long)_w * _h * 4 * (_mipmaps ? 4 : 3) / 3;
    public Error GenerateMipmaps(bool renormalize = false) { _mipmaps = !IsEmpty(); return IsEmpty() ? Error.Failed : Error.Ok; }
    /// <summary>
    /// The pixel buffer is replaced with a zeroed one of the new size rather than resampled as in
    /// Godot, so a resized image loses its contents.
    /// </summary>
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        _w = width; _h = height;
        if (_pixels is not null) _pixels = new byte[width * height * 4];
    }
    /// <summary>
    /// A loaded image has no pixel buffer (Sized clears it), so SetPixel on it only prints the
    /// out-of-bounds error, where Godot writes the pixel.
    /// </summary>
    public void SetPixel(int x, int y, Color color)
    {
        if (_pixels is null || x < 0 || y < 0 || x >= _w || y >= _h) { GD.PushError($"Index ({x}, {y}) out of bounds ({_w}, {_h})."); return; }
        int at = (y * _w + x) * 4;
        _pixels[at] = (byte)(Math.Clamp(color.R, 0, 1) * 255); _pixels[at + 1] = (byte)(Math.Clamp(color.G, 0, 1) * 255);
        _pixels[at + 2] = (byte)(Math.Clamp(color.B, 0, 1) * 255); _pixels[at + 3] = (byte)(Math.Clamp(color.A, 0, 1) * 255);
    }

    public Error LoadPngFromBuffer(byte[] buffer) =>
        // The IHDR chunk comes first, its width and height big-endian at 16 and 20.
        buffer.Length >= 24 && buffer[1] == 'P' && buffer[2] == 'N' && buffer[3] == 'G' ? Sized(Be(buffer, 16, 4), Be(buffer, 20, 4)) : Corrupt("PNG");

    public Error LoadJpgFromBuffer(byte[] buffer)
    {
        // Walks the markers to the first start-of-frame, which holds the height and width.
        for (int i = 2; i + 9 < buffer.Length && buffer[0] == 0xFF && buffer[1] == 0xD8;)
        {
            if (buffer[i] != 0xFF) break;
            byte m = buffer[i + 1];
            if (m is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC)) return Sized(Be(buffer, i + 7, 2), Be(buffer, i + 5, 2));
            i += 2 + Be(buffer, i + 2, 2);
        }
        return Corrupt("JPEG");
    }

    public Error LoadWebpFromBuffer(byte[] buffer)
    {
        if (buffer.Length < 30 || System.Text.Encoding.ASCII.GetString(buffer, 8, 4) != "WEBP") return Corrupt("WebP");
        int Le(int at, int n) { int v = 0; for (int i = n - 1; i >= 0; i--) v = (v << 8) | buffer[at + i]; return v; }
        return System.Text.Encoding.ASCII.GetString(buffer, 12, 4) switch
        {
            "VP8 " => Sized(Le(26, 2) & 0x3FFF, Le(28, 2) & 0x3FFF),
            "VP8L" => Sized((Le(21, 4) & 0x3FFF) + 1, ((Le(21, 4) >> 14) & 0x3FFF) + 1),
            "VP8X" => Sized(Le(24, 3) + 1, Le(27, 3) + 1),
            _ => Corrupt("WebP"),
        };
    }

    private static int Be(byte[] b, int at, int n) { int v = 0; for (int i = 0; i < n; i++) v = (v << 8) | b[at + i]; return v; }
    private Error Sized(int w, int h) { if (w <= 0 || h <= 0) return Corrupt("image"); _w = w; _h = h; _pixels = null; _mipmaps = false; return Error.Ok; }
    private static Error Corrupt(string kind) { GD.PushError($"Failed loading {kind} image: the data is not a valid {kind}."); return Error.FileCorrupt; }
}

public partial class Shader : Resource
{
    public string Code { get; set; } = "";
}

public partial class Material : Resource { }

public partial class ShaderMaterial : Material
{
    private readonly System.Collections.Generic.Dictionary<string, Variant> _params = new();
    public Shader Shader { get; set; }
    public void SetShaderParameter(StringName param, Variant value) => _params[param] = value;
}

public partial class VideoStream : Resource
{
    public string File { get; set; } = "";
}

public partial class VideoStreamTheora : VideoStream { }

public static class ResourceLoader
{
    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>
    /// Only the file extensions below are loaded; .tres, .tscn, .res and others give null with the
    /// no-loader error, where Godot loads them.
    /// </summary>
    internal static Resource Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) { GD.PushError($"Resource file not found: {path} (expected type: unknown)"); return null; }
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            // The code is kept as read, with no compile or parse, so a shader that Godot would
            // reject loads here without error.
            case ".gdshader": return new Shader { Code = File.ReadAllText(file) };
            case ".ttf" or ".otf" or ".woff" or ".woff2": { var f = new FontFile(); f.LoadDynamicFont(path); return f; }
            case ".svg":
            {
                // The size an SVG declares, in pixels: its width and height, else its view box.
                string head = File.ReadAllText(file);
                Match w = Regex.Match(head, "<svg[^>]*?\\swidth=\"([\\d.]+)"), h = Regex.Match(head, "<svg[^>]*?\\sheight=\"([\\d.]+)");
                Match box = Regex.Match(head, "viewBox=\"[\\d.-]+[\\s,]+[\\d.-]+[\\s,]+([\\d.]+)[\\s,]+([\\d.]+)");
                string ws = w.Success ? w.Groups[1].Value : box.Success ? box.Groups[1].Value : "128", hs = h.Success ? h.Groups[1].Value : box.Success ? box.Groups[2].Value : "128";
                return new ImageTexture { W = (int)double.Parse(ws, System.Globalization.CultureInfo.InvariantCulture), H = (int)double.Parse(hs, System.Globalization.CultureInfo.InvariantCulture) };
            }
            case ".png" or ".jpg" or ".jpeg" or ".webp":
            {
                byte[] b = File.ReadAllBytes(file);
                var img = new Image();
                Error e = b.Length > 0 && b[0] == 0x89 ? img.LoadPngFromBuffer(b) : b.Length > 0 && b[0] == 0xFF ? img.LoadJpgFromBuffer(b) : img.LoadWebpFromBuffer(b);
                return e == Error.Ok ? ImageTexture.CreateFromImage(img) : null;
            }
            default: GD.PushError($"No loader found for resource: {path}."); return null;
        }
    }
}
