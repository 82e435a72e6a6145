// Part of the stand-in for the OpenMetaverse library: reads and writes the "<a, b, c>" text of vectors.
using System;
using System.Globalization;
using System.Numerics;

namespace OpenMetaverse;

internal static class VectorText
{
    /// <summary>
    /// Reads exactly <c>values.Length</c> comma-separated numbers (invariant culture), with or
    /// without the enclosing angle brackets.
    /// </summary>
    internal static bool TryParse<T>(string text, Span<T> values) where T : INumberBase<T>
    {
        if (text is null) return false;
        var s = text.AsSpan().Trim();
        if (s.Length > 0 && s[0] == '<')
        {
            if (s[^1] != '>') return false;
            s = s[1..^1];
        }
        else if (s.Length > 0 && s[^1] == '>') return false;

        for (var index = 0; index < values.Length; ++index)
        {
            var comma = s.IndexOf(',');
            var last = index == values.Length - 1;
            if (last != comma < 0) return false;
            var part = last ? s : s[..comma];
            if (!T.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[index]))
                return false;
            if (!last) s = s[(comma + 1)..];
        }
        return true;
    }

    internal static string Format(float a, float b) =>
        string.Create(CultureInfo.InvariantCulture, $"<{a}, {b}>");

    internal static string Format(float a, float b, float c) =>
        string.Create(CultureInfo.InvariantCulture, $"<{a}, {b}, {c}>");

    internal static string Format(double a, double b, double c) =>
        string.Create(CultureInfo.InvariantCulture, $"<{a}, {b}, {c}>");

    internal static string Format(float a, float b, float c, float d) =>
        string.Create(CultureInfo.InvariantCulture, $"<{a}, {b}, {c}, {d}>");
}
