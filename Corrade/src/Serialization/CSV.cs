using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Corrade.Serialization;

/// <summary>
/// A list of values and its comma-separated text: a value holding a comma, a quote or a line
/// break is quoted and its quotes are doubled.
/// </summary>
public class CSV : IEnumerable<string>
{
    private readonly List<string> _values = new();

    public CSV()
    {
    }

    public CSV(string csv)
    {
        if (string.IsNullOrEmpty(csv)) return;
        var value = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < csv.Length; ++i)
        {
            var c = csv[i];
            switch (c)
            {
                case '"' when quoted && i + 1 < csv.Length && csv[i + 1] == '"':
                    value.Append('"');
                    ++i;
                    break;
                case '"':
                    quoted = !quoted;
                    break;
                case ',' when !quoted:
                    _values.Add(value.ToString());
                    value.Clear();
                    break;
                default:
                    value.Append(c);
                    break;
            }
        }

        _values.Add(value.ToString());
    }

    public CSV(IEnumerable<string> values)
    {
        _values.AddRange(values);
    }

    public void Add(string value)
    {
        _values.Add(value);
    }

    public IEnumerator<string> GetEnumerator()
    {
        return _values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Pairs consecutive values as key and value; an odd last value is dropped.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> ToKeyValue()
    {
        for (var i = 0; i + 1 < _values.Count; i += 2)
            yield return new KeyValuePair<string, string>(_values[i], _values[i + 1]);
    }

    public override string ToString()
    {
        return string.Join(",", _values.Select(value => value is not null && value.IndexOfAny(['"', ',', '\r', '\n']) >= 0
            ? $"\"{value.Replace("\"", "\"\"")}\""
            : value));
    }

    public static explicit operator string[](CSV csv)
    {
        return csv?._values.ToArray();
    }

    public static implicit operator string(CSV csv)
    {
        return csv?.ToString();
    }
}
