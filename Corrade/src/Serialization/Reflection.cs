using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Corrade.Serialization;

/// <summary>
/// Reads and writes the public instance fields and properties of an object by member name.
/// </summary>
public static class Reflection
{
    private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance;

    /// <summary>The public field, else the public property, named exactly <paramref name="name"/>; null if neither.</summary>
    public static object GetFPInfo<T>(this T s, string name)
    {
        var type = s.GetType();
        return (object)type.GetField(name, Members) ?? type.GetProperty(name, Members);
    }

    /// <summary>The value of the member named <paramref name="name"/>; null if there is none.</summary>
    public static object GetFP<T>(this T s, string name)
    {
        return wasGetInfoValue(s.GetFPInfo(name), s);
    }

    /// <summary>The value of a field or property of <paramref name="s"/>.</summary>
    public static object wasGetInfoValue<T>(object fpInfo, T s)
    {
        return fpInfo switch
        {
            FieldInfo field => field.GetValue(s),
            PropertyInfo { CanRead: true } property => property.GetValue(s),
            _ => null
        };
    }

    /// <summary>Sets a field or writable property of <paramref name="s"/>; a value type is set on a copy that is then written back.</summary>
    public static void wasSetInfoValue<T, V>(this object fpInfo, ref T s, V value)
    {
        object boxed = s;
        switch (fpInfo)
        {
            case FieldInfo field:
                field.SetValue(boxed, value);
                break;
            case PropertyInfo { CanWrite: true } property:
                property.SetValue(boxed, value);
                break;
            default:
                return;
        }
        s = (T)boxed;
    }

    /// <summary>The public instance fields of <paramref name="s"/>.</summary>
    public static IEnumerable<FieldInfo> GetFieldsInfo<T>(this T s)
    {
        return s.GetType().GetFields(Members);
    }

    /// <summary>The public readable instance properties of <paramref name="s"/>, without indexers.</summary>
    public static IEnumerable<PropertyInfo> GetPropertiesInfo<T>(this T s)
    {
        return s.GetType().GetProperties(Members)
            .Where(property => property.CanRead && property.GetIndexParameters().Length == 0);
    }
}
