// Part of the stand-in for the OpenMetaverse library: the 128-bit key type (UUID).
using System;

namespace OpenMetaverse;

/// <summary>A 128-bit key; its bytes are big-endian in the order the text reads.</summary>
public struct UUID : IComparable<UUID>, IEquatable<UUID>
{
    public System.Guid Guid;

    public static readonly UUID Zero = new(System.Guid.Empty);

    public UUID(System.Guid guid) => Guid = guid;

    public UUID(string value) => Guid = Parse(value).Guid;

    public UUID(UUID other) => Guid = other.Guid;

    /// <summary>Reads 16 big-endian bytes from <paramref name="bucket"/> at <paramref name="offset"/>.</summary>
    public UUID(byte[] bucket, int offset)
    {
        ArgumentNullException.ThrowIfNull(bucket);
        Guid = new System.Guid(bucket.AsSpan(offset, 16), bigEndian: true);
    }

    public static UUID Random() => new(System.Guid.NewGuid());

    /// <summary>Accepts 8-4-4-4-12 hex with dashes, or 32 hex digits, surrounding white space ignored.</summary>
    public static bool TryParse(string value, out UUID result)
    {
        result = Zero;
        if (value is null) return false;
        var text = value.AsSpan().Trim();
        var format = text.Length switch { 36 => "D", 32 => "N", _ => null };
        if (format is null || !System.Guid.TryParseExact(text, format, out var guid)) return false;
        result = new UUID(guid);
        return true;
    }

    public static UUID Parse(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!TryParse(value, out var result))
            throw new FormatException($"'{value}' is not a valid UUID.");
        return result;
    }

    /// <summary>The 16 bytes, big-endian as the text reads.</summary>
    public byte[] GetBytes() => Guid.ToByteArray(bigEndian: true);

    /// <summary>Byte-wise XOR of two keys.</summary>
    public static UUID Combine(UUID first, UUID second)
    {
        Span<byte> a = stackalloc byte[16];
        Span<byte> b = stackalloc byte[16];
        first.Guid.TryWriteBytes(a, bigEndian: true, out _);
        second.Guid.TryWriteBytes(b, bigEndian: true, out _);
        for (var i = 0; i < 16; ++i) a[i] ^= b[i];
        return new UUID(new System.Guid(a, bigEndian: true));
    }

    /// <summary>Orders keys as their text sorts.</summary>
    public int CompareTo(UUID other)
    {
        Span<byte> a = stackalloc byte[16];
        Span<byte> b = stackalloc byte[16];
        Guid.TryWriteBytes(a, bigEndian: true, out _);
        other.Guid.TryWriteBytes(b, bigEndian: true, out _);
        return a.SequenceCompareTo(b);
    }

    public bool Equals(UUID other) => Guid.Equals(other.Guid);

    public override bool Equals(object obj) => obj is UUID other && Equals(other);

    public override int GetHashCode() => Guid.GetHashCode();

    /// <summary>Lower-case hex with dashes.</summary>
    public override string ToString() => Guid.ToString("D");

    public static bool operator ==(UUID left, UUID right) => left.Guid.Equals(right.Guid);

    public static bool operator !=(UUID left, UUID right) => !left.Guid.Equals(right.Guid);

    /// <summary>Parses the text; invalid text throws <see cref="FormatException"/>.</summary>
    public static implicit operator UUID(string value) => Parse(value);

    public static explicit operator string(UUID value) => value.ToString();
}
