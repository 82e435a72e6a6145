using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Serialization;

/// <summary>
///     Extends a dictionary with extraction methods.
/// </summary>
public static class ScriptInputExtensions
{
    #region TYPE EXTRACTORS

    /// <summary>
    ///     Used to convert the string value of a key to a float.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a float being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out float v)
    {
        v = default;
        // The key is removed before parsing, so a value that fails to parse is consumed all the
        // same; a second call with the same key returns false.
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        var x = Convert.ToString(value);
        // Parsing uses a fixed en-US culture so "1.5" reads the same whatever the host locale; a
        // comma decimal such as "1,5" fails.
        if (!float.TryParse(x, NumberStyles.Float, Utils.EnUsCulture, out v))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to an int.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">an int being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out int v)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        var x = Convert.ToString(value);
        // NumberStyles.Integer allows a leading sign and surrounding whitespace but no decimal
        // point, so "3.0" fails; values outside the int range also fail.
        if (!int.TryParse(x, NumberStyles.Integer, Utils.EnUsCulture, out v))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to an uint.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">an uint being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out uint v)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        var x = Convert.ToString(value);
        // A negative value such as "-1" fails to parse into a uint instead of wrapping around.
        if (!uint.TryParse(x, NumberStyles.Integer, Utils.EnUsCulture, out v))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to a PermissionMask.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a PermissionMask being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out PermissionMask v)
    {
        v = PermissionMask.None;
        // Only a string value is accepted here; an array or other object type returns false with v
        // left at None.
        if (!scriptInput.TryRemove(k, out var value) ||
            value is not string x)
        {
            return false;
        }

        // An empty string still sets v to Transfer but returns false, so a caller that ignores the
        // return value receives Transfer rather than None.
        if (string.IsNullOrEmpty(x))
        {
            v = PermissionMask.Transfer;
            return false;
        }

        var permissions = PermissionsSerializer.StringToPermissions(x);
        // Only the next-owner mask of the parsed permissions is kept; the other masks are
        // discarded.
        v = permissions.NextOwnerMask;
        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to a set of Permissions.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a Permissions being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out Permissions v)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value) ||
            value is not string x)
        {
            return false;
        }

        // An empty string sets v to NoPermissions yet still reports failure.
        if (string.IsNullOrEmpty(x))
        {
            v = Permissions.NoPermissions;
            return false;
        }

        v = PermissionsSerializer.StringToPermissions(x);
        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to an array of bytes by UTF-8 encoding.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a byte array being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out byte[] v)
    {
        v = null;
        if (!scriptInput.TryRemove(k, out var value) ||
            value is not string x)
        {
            return false;
        }

        // An empty string is treated as absent and returns false with v still null.
        if (string.IsNullOrEmpty(x))
        {
            return false;
        }

        var bytes = Encoding.UTF8.GetBytes(x);
        if (bytes.Length == 0)
        {
            return false;
        }

        v = bytes;
        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to a Comma Separated Value (CSV).
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a CSV value being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out CSV v)
    {
        v = null;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        // A string array becomes a CSV built from its elements and a single string is read as CSV
        // text; any other type returns false.
        switch (value)
        {
            case string[] array:
                v = new CSV(array);
                return true;
            case string result:
                v = new CSV(result);
                return true;
        }

        return false;
    }

    /// <summary>
    ///     Used to convert the string value of a key to a DateTime.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a DateTime being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out DateTime v)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        var x = Convert.ToString(value);
        // The format is exact: six fractional digits and a literal trailing Z are required, so
        // "2020-01-02T03:04:05.123456Z" parses while a value with three fractional digits fails.
        return DateTime.TryParseExact(x, @"yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out v);
    }


    /// <summary>
    ///     Used to convert the string value of a key to an UUID.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">an UUID being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out UUID v)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        var x = Convert.ToString(value);
        // The removed value is converted to a string before parsing, so a non-string value is
        // accepted when its text form parses as a UUID.
        if (!UUID.TryParse(x, out v))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to a rotation/quaternion.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a quaternion being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out Quaternion v)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        var x = Convert.ToString(value);
        if (!Quaternion.TryParse(x, ref v))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to a Vector3d.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a Vector3d being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out Vector3d v)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        var x = Convert.ToString(value);
        if (!Vector3d.TryParse(x, ref v))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to a Vector3.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a Vector3 being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out Vector3 v)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        var x = Convert.ToString(value);
        if (!Vector3.TryParse(x, ref v))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Used to confirm and/or convert the string value of a key to an extended type of inventory.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="corrade">a Corrade instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="millisecondsTimeout">a timeout for the execution of the request</param>
    /// <param name="v">an enumeration value of derived type of inventory</param>
    /// <param name="exists">specifies whether the key was present with a string value</param>
    /// <returns>true if the value is an existing item</returns>
    public static bool GetAs<T>(this ScriptInput scriptInput, Corrade corrade, string k, int millisecondsTimeout,
        out T v, out bool exists) where T : InventoryBase
    {
        v = default;
        exists = false;
        // exists stays false when the key is missing or its value is not a string; once a string
        // has been read it is set to true, even when no inventory entry is found.
        if (!scriptInput.TryRemove(k, out var value) ||
            value is not string x)
        {
            return false;
        }

        exists = true;
        // This blocks the calling thread until the lookup finishes, for at most the given timeout,
        // and the lookup cannot be cancelled.
        var item = Grid.Inventory.GetInventoryBase(corrade, x, millisecondsTimeout, CancellationToken.None).Result;
        // Only items or folders count as found; when T is narrower than the value returned, false
        // is returned.
        if (item is not (InventoryItem or InventoryFolder) || item is not T typed)
        {
            return false;
        }

        v = typed;
        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to an enumeration.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">an enumeration value of the correct type</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs<T>(this ScriptInput scriptInput, string k, out T v) where T : Enum
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        // Treat a flags enumeration differently.
        return typeof(T).GetCustomAttributes<FlagsAttribute>().Any()
            ? ((string)value).GetFlagsEnumValue(out v)
            : typeof(T).IsValueType && ((string)value).GetEnumValue(out v);
    }

    /// <summary>
    ///     Used to convert the string value of a key to a string.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a string being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out string v)
    {
        v = null;
        if (!scriptInput.TryRemove(k, out var value) ||
            value is not string s)
        {
            return false;
        }

        // An empty string counts as a failure, so callers never receive an empty string back.
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }

        v = s;
        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to an ulong.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">an ulong being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out ulong v)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        var x = Convert.ToString(value);
        // NumberStyles.Float accepts decimal points and exponents, but a value with a non-zero
        // fraction such as "1.5" still fails to parse into an ulong; "1e3" reads as 1000.
        if (!ulong.TryParse(x, NumberStyles.Float, Utils.EnUsCulture, out v))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Used to convert the string value of a key to a boolean.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value needs conversion</param>
    /// <param name="v">a boolean being set to the parsed value</param>
    /// <returns>true if the value could be converted</returns>
    public static bool GetAs(this ScriptInput scriptInput, string k, out bool v)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value))
        {
            return false;
        }

        var x = Convert.ToString(value);
        // Only "true" and "false" are accepted, case-insensitively and with surrounding whitespace
        // allowed; "1" and "yes" fail.
        if (!bool.TryParse(x, out v))
        {
            return false;
        }

        return true;
    }

    #endregion
}
