namespace Corrade.Serialization;

/// <summary>
///     Extends a dictionary with a generic extraction method for any type.
/// </summary>
public static class ScriptInputGenericExtensions
{
    /// <summary>
    ///     Used to take the value of a key as it is held, for calls naming the type, e.g.
    ///     GetAs&lt;string&gt;. The typed extractors are preferred wherever they apply.
    /// </summary>
    /// <param name="scriptInput">a ScriptInput instance</param>
    /// <param name="k">the key whose value is taken</param>
    /// <param name="v">the value, when it is held as the type asked for</param>
    /// <param name="held">unused; it makes the typed extractors the better match</param>
    /// <returns>true if the value is of the type and not an empty string</returns>
    public static bool GetAs<T>(this ScriptInput scriptInput, string k, out T v, bool held = true)
    {
        v = default;
        if (!scriptInput.TryRemove(k, out var value) || value is not T t || t is string { Length: 0 })
        {
            return false;
        }

        v = t;
        return true;
    }
}
