using System.Collections.Generic;
using System.Linq;

namespace Corrade.Serialization;

/// <summary>
/// The key=value&amp;key=value wire form. Neither method escapes: callers URL-encode before
/// Encode and URL-decode after Decode.
/// </summary>
public static class KeyValue
{
    public static string Encode(IDictionary<string, string> data)
    {
        return string.Join("&", data.Select(pair => $"{pair.Key}={pair.Value}"));
    }

    /// <summary>
    /// A pair without '=' gives the key with an empty value; empty pairs are skipped.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> Decode(string data)
    {
        foreach (var pair in data.Split('&'))
        {
            if (pair.Length == 0) continue;
            var equals = pair.IndexOf('=');
            yield return equals < 0
                ? new KeyValuePair<string, string>(pair, string.Empty)
                : new KeyValuePair<string, string>(pair[..equals], pair[(equals + 1)..]);
        }
    }
}
