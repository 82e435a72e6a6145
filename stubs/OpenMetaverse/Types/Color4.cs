// Part of the stand-in for the OpenMetaverse library: the Color4 (red, green, blue, alpha) value type.
using System;

namespace OpenMetaverse;

/// <summary>A colour with components normally in 0..1.</summary>
public struct Color4 : IEquatable<Color4>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color4(float r, float g, float b, float a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    /// <summary>Reads <c>&lt;r, g, b, a&gt;</c>; three components give an opaque colour (A = 1).</summary>
    public static bool TryParse(string text, ref Color4 result)
    {
        Span<float> v = stackalloc float[4];
        if (VectorText.TryParse(text, v))
        {
            result = new Color4(v[0], v[1], v[2], v[3]);
            return true;
        }
        if (!VectorText.TryParse(text, v[..3])) return false;
        result = new Color4(v[0], v[1], v[2], 1f);
        return true;
    }

    public static bool operator ==(Color4 a, Color4 b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
    public static bool operator !=(Color4 a, Color4 b) => !(a == b);

    public bool Equals(Color4 other) =>
        R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && A.Equals(other.A);
    public override bool Equals(object obj) => obj is Color4 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override string ToString() => VectorText.Format(R, G, B, A);
}
