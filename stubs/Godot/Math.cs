/*
 * Stand-in for the Godot engine: its math value types (Vector2, Vector2I, Vector3, Rect2, Rect2I,
 * Color, Colors, Mathf) with the members the project calls, computed as Godot computes them.
 */
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float Angle() => MathF.Atan2(Y, X);
    public readonly float DistanceTo(Vector2 to) => (this - to).Length();
    public readonly Vector2 Normalized() { float l = Length(); return l == 0 ? this : this / l; }
    public readonly Vector2 Rotated(float angle)
    {
        float s = MathF.Sin(angle), c = MathF.Cos(angle);
        return new(X * c - Y * s, X * s + Y * c);
    }
    public readonly Vector2 Round() => new(MathF.Round(X), MathF.Round(Y));
    public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
    /// <summary>
    /// System Math.Clamp throws an ArgumentException when a component of min is greater than the
    /// same component of max. Godot's Vector2.Clamp uses its own Mathf.Clamp, which returns a value
    /// without throwing.
    /// </summary>
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y));
    internal readonly Vector2 Max(Vector2 o) => new(MathF.Max(X, o.X), MathF.Max(Y, o.Y));
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator *(float s, Vector2 v) => new(v.X * s, v.Y * s);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static Vector2 operator /(Vector2 v, float d) => new(v.X / d, v.Y / d);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
    public readonly bool Equals(Vector2 o) => X == o.X && Y == o.Y;
    public override readonly bool Equals(object obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y})");
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static Vector2I Zero => new(0, 0);
    public static Vector2I One => new(1, 1);
    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2I operator /(Vector2I v, int d) => new(v.X / d, v.Y / d);
    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
    public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
    public readonly bool Equals(Vector2I o) => X == o.X && Y == o.Y;
    public override readonly bool Equals(object obj) => obj is Vector2I v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { readonly get; set; }
    public Vector2 Size { readonly get; set; }
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new(x, y), new(width, height)) { }
    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by, by) * 2);
    public readonly bool HasPoint(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y && p.X < End.X && p.Y < End.Y;
    public readonly bool Intersects(Rect2 b, bool includeBorders = false) => includeBorders
        ? Position.X <= b.End.X && End.X >= b.Position.X && Position.Y <= b.End.Y && End.Y >= b.Position.Y
        : Position.X < b.End.X && End.X > b.Position.X && Position.Y < b.End.Y && End.Y > b.Position.Y;
    public readonly bool Equals(Rect2 o) => Position == o.Position && Size == o.Size;
    public override readonly bool Equals(object obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position { readonly get; set; }
    public Vector2I Size { readonly get; set; }
    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Rect2I(int x, int y, int width, int height) : this(new(x, y), new(width, height)) { }
    public readonly int Area => Size.X * Size.Y;
    private readonly Vector2I End => Position + Size;
    /// <summary>The overlap, or an empty rect when there is none (as Godot gives).</summary>
    public readonly Rect2I Intersection(Rect2I b)
    {
        int x = Math.Max(Position.X, b.Position.X), y = Math.Max(Position.Y, b.Position.Y);
        int r = Math.Min(End.X, b.End.X), d = Math.Min(End.Y, b.End.Y);
        return r <= x || d <= y ? new Rect2I() : new Rect2I(x, y, r - x, d - y);
    }
    public readonly bool Equals(Rect2I o) => Position == o.Position && Size == o.Size;
    public override readonly bool Equals(object obj) => obj is Rect2I r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1) : this(c.R, c.G, c.B, a) { }
    public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;
    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
    public readonly Color Lerp(Color to, float w) => new(R + (to.R - R) * w, G + (to.G - G) * w, B + (to.B - B) * w, A + (to.A - A) * w);
    public readonly Color Blend(Color over)
    {
        float sa = 1 - over.A, a = A * sa + over.A;
        return a == 0 ? new Color(0, 0, 0, 0) : new Color((R * A * sa + over.R * over.A) / a,
            (G * A * sa + over.G * over.A) / a, (B * A * sa + over.B * over.A) / a, a);
    }
    /// <summary>"#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA", the "#" optional.</summary>
    public static bool HtmlIsValid(ReadOnlySpan<char> color)
    {
        if (color.StartsWith("#")) color = color[1..];
        if (color.Length is not (3 or 4 or 6 or 8)) return false;
        foreach (char c in color) if (!char.IsAsciiHexDigit(c)) return false;
        return true;
    }
    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        if (!HtmlIsValid(rgba)) throw new ArgumentOutOfRangeException(nameof(rgba), "Invalid color code: " + rgba.ToString());
        string hex = rgba.ToString().TrimStart('#');
        bool shortForm = hex.Length <= 4;
        float Part(int i) => Convert.ToInt32(shortForm ? new string(hex[i], 2) : hex.Substring(i * 2, 2), 16) / 255f;
        int n = shortForm ? hex.Length : hex.Length / 2;
        return new Color(Part(0), Part(1), Part(2), n == 4 ? Part(3) : 1);
    }
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
    public readonly bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
    public override readonly bool Equals(object obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Transparent => new(1, 1, 1, 0);
}

public static class Mathf
{
    public const float Pi = MathF.PI, Tau = MathF.Tau;
    public static float Asin(float s) => MathF.Asin(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float MoveToward(float from, float to, float delta) =>
        MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
    public static float Wrap(float value, float min, float max)
    {
        float range = max - min;
        // In this stub only a range of exactly zero returns min, whereas Godot also returns min
        // for a range that is approximately zero. Any other range wraps through the double modulo,
        // so Wrap(-1, 0, 4) gives ((-1 % 4) + 4) % 4 = 3.
        return range == 0 ? min : min + ((value - min) % range + range) % range;
    }
}
