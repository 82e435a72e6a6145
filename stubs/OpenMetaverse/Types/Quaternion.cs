// Part of the stand-in for the OpenMetaverse library: the Quaternion rotation value type.
using System;

namespace OpenMetaverse;

public struct Quaternion : IEquatable<Quaternion>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public static readonly Quaternion Identity = new(0f, 0f, 0f, 1f);

    public Quaternion(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public float LengthSquared() => X * X + Y * Y + Z * Z + W * W;
    public float Length() => MathF.Sqrt(LengthSquared());

    /// <summary>The unit quaternion of the same rotation (zero gives <see cref="Identity"/>).</summary>
    public static Quaternion Normalize(Quaternion q)
    {
        var length = q.Length();
        return length > 0f ? new Quaternion(q.X / length, q.Y / length, q.Z / length, q.W / length) : Identity;
    }

    /// <summary>Rotation of <paramref name="angle"/> radians about <paramref name="axis"/> (right-handed).</summary>
    public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle)
    {
        var unit = Vector3.Normalize(axis);
        var half = angle * 0.5f;
        var sin = MathF.Sin(half);
        return new Quaternion(unit.X * sin, unit.Y * sin, unit.Z * sin, MathF.Cos(half));
    }

    public static bool TryParse(string text, ref Quaternion result)
    {
        Span<float> v = stackalloc float[4];
        if (!VectorText.TryParse(text, v)) return false;
        result = new Quaternion(v[0], v[1], v[2], v[3]);
        return true;
    }

    /// <summary>Hamilton product: rotating by <c>a * b</c> applies <paramref name="b"/> first, then <paramref name="a"/>.</summary>
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    public static bool operator ==(Quaternion a, Quaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

    public bool Equals(Quaternion other) =>
        X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z) && W.Equals(other.W);
    public override bool Equals(object obj) => obj is Quaternion other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override string ToString() => VectorText.Format(X, Y, Z, W);
}
