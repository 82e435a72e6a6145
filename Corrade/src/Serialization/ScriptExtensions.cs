/*
 * Turns script-supplied text into enum values by using reflection to match the enum type's public
 * static field names, ignoring case. GetFlagsEnumValue splits a comma-separated list and ORs
 * together the values of every name it recognises. GetEnumValue looks up a single name.
 */
using System.Linq;
using System.Reflection;
using Corrade.Helpers.Bits;

namespace Corrade.Serialization;

public static class ScriptExtensions
{
    public static bool GetFlagsEnumValue<T>(this string value, out T v) where T : System.Enum
    {
        var fields = typeof(T)
            .GetFields(BindingFlags.Public | BindingFlags.Static);
        var buffer = 0uL;
        foreach (var flag in new CSV(value))
        {
            var field = fields
                .FirstOrDefault(member => string.Equals(
                    member.Name, flag,
                    System.StringComparison.OrdinalIgnoreCase));
            // Unknown names are skipped, so the method still returns true when nothing matched,
            // and the result is then the zero value.
            if (field == null) continue;
            var fieldValue = field.GetValue(null);
            // The dynamic cast converts the boxed field value, whatever the enum's underlying
            // type, to ulong at runtime.
            BitTwiddling.SetMaskFlag(ref buffer, (ulong)(dynamic)fieldValue);
        }

        v = (T)System.Convert.ChangeType(buffer, System.Enum.GetUnderlyingType(typeof(T)));
        return true;
    }

    public static bool GetEnumValue<T>(this string value, out T v) where T : System.Enum
    {
        var fields = typeof(T)
            .GetFields(BindingFlags.Public | BindingFlags.Static);
        var field = fields.FirstOrDefault(field => string.Equals(field.Name, value,
            System.StringComparison.OrdinalIgnoreCase));
        if (field == null)
        {
            v = default;
            return false;
        }

        v = (T)field.GetValue(null);
        return true;
    }
}
