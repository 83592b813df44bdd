// Stands in for the Godot engine's C# API (GodotSharp 4.4): vectors, rectangles, colours and Mathf.
using System.Globalization;

namespace Godot;

public struct Vector2
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);

    public float Angle() => MathF.Atan2(Y, X);
    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public float DistanceTo(Vector2 to) => (to - this).Length();
    public Vector2 Normalized() => Length() == 0 ? this : this / Length();

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(float scale, Vector2 vec) => vec * scale;
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static bool operator ==(Vector2 left, Vector2 right) => left.X == right.X && left.Y == right.Y;
    public static bool operator !=(Vector2 left, Vector2 right) => !(left == right);
    public override bool Equals(object obj) => obj is Vector2 other && this == other;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct Vector2I
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2I operator /(Vector2I vec, int divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct Rect2
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }
}

public struct Rect2I
{
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }

    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
}

public struct Color
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) : this(c.R, c.G, c.B, a) { }
    /// <summary>
    /// Only hex codes are parsed here, and anything else makes Parse throw an ArgumentException;
    /// Godot's Color(string) also accepts colour names such as "red" when the text is not a valid
    /// HTML code.
    /// </summary>
    public Color(string code) : this(code, Parse(code).A) { }

    /// <summary>An HTML colour: "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA" (the # is optional).</summary>
    public Color(string code, float alpha)
    {
        var parsed = Parse(code);
        (R, G, B, A) = (parsed.R, parsed.G, parsed.B, alpha);
    }

    private static Color Parse(string code)
    {
        var hex = code.TrimStart('#');
        if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length is not (6 or 8)) throw new ArgumentException($"Invalid color code: {code}");
        float Channel(int i) => int.Parse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber) / 255f;
        return new Color(Channel(0), Channel(1), Channel(2), hex.Length == 8 ? Channel(3) : 1f);
    }

    public override string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color Transparent => new(1, 1, 1, 0);
    public static Color White => new(1, 1, 1);
}

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static double Exp(double s) => Math.Exp(s);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(double s) => (int)Math.Round(s, MidpointRounding.AwayFromZero);

    public static bool IsEqualApprox(float a, float b) =>
        a == b || Math.Abs(a - b) < Math.Max(0.00001f * Math.Abs(a), 0.00001f);

    public static bool IsEqualApprox(double a, double b) =>
        a == b || Math.Abs(a - b) < Math.Max(1e-14 * Math.Abs(a), 1e-14);
}
