// Part of the stand-in for the OpenMetaverse library: the Utils conversion helpers (primitive types only).
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace OpenMetaverse.Types;

public static partial class Utils
{
    public static readonly byte[] EmptyBytes = Array.Empty<byte>();

    /// <summary>en-US, or the invariant culture where the runtime carries no culture data.</summary>
    public static readonly CultureInfo EnUsCulture = CreateEnUsCulture();

    private static CultureInfo CreateEnUsCulture()
    {
        try
        {
            return CultureInfo.GetCultureInfo("en-US");
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }

    /// <summary>UTF-8 text of the bytes, up to the first NUL (a C-style terminator) if there is one.</summary>
    public static string BytesToString(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0) return string.Empty;
        var end = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
    }

    /// <summary>Splits a 64-bit value (e.g. a region handle) into its high and low 32 bits.</summary>
    public static void LongToUInts(ulong value, out uint high, out uint low)
    {
        high = (uint)(value >> 32);
        low = (uint)(value & 0xFFFFFFFFUL);
    }

    /// <summary>Joins high and low 32 bits into one 64-bit value.</summary>
    public static ulong UIntsToLong(uint high, uint low) => ((ulong)high << 32) | low;

    /// <summary>Lower-case hex of the SHA-1 of the UTF-8 bytes of <paramref name="value"/>.</summary>
    public static string SHA1String(string value) =>
        Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
}
