using System;

namespace Corrade.Helpers.Bits;

/// <summary>
/// Flag operations on enums and unsigned integers.
/// </summary>
public static class BitTwiddling
{
    public static bool IsMaskFlagSet<T>(this T mask, T flag) where T : struct
    {
        var f = Convert.ToUInt64(flag);
        return (Convert.ToUInt64(mask) & f) == f;
    }

    public static void SetMaskFlag<T>(ref this T mask, T flag) where T : struct
    {
        mask = (T)FromBits<T>(Convert.ToUInt64(mask) | Convert.ToUInt64(flag));
    }

    public static void UnsetMaskFlag<T>(ref this T mask, T flag) where T : struct
    {
        mask = (T)FromBits<T>(Convert.ToUInt64(mask) & ~Convert.ToUInt64(flag));
    }

    public static void XORSwap<T>(ref T a, ref T b)
    {
        (a, b) = (b, a);
    }

    private static object FromBits<T>(ulong bits)
    {
        return typeof(T).IsEnum
            ? Enum.ToObject(typeof(T), bits)
            : Convert.ChangeType(bits, typeof(T));
    }
}
