/*
 * Collects the key/value pairs of an incoming script message into a concurrent dictionary. The
 * parser is chosen by the configuration's ScriptLanguage: exactly "JSON" selects JSON parsing, and
 * any other value selects the URL-encoded key=value form. The PropertyChanged handler keeps the
 * configuration reference current, and Dispose unsubscribes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Corrade.Serialization;

public class ScriptInput : ConcurrentDictionary<string, object>, IDisposable
{
    private readonly Corrade _corrade;
    private global::CorradeConfiguration.CorradeConfiguration _configuration;

    public ScriptInput()
    {
    }

    public ScriptInput(global::CorradeConfiguration.CorradeConfiguration configuration) : this()
    {
        _configuration = configuration;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public ScriptInput(Corrade corrade, global::CorradeConfiguration.CorradeConfiguration configuration) : this(
        configuration)
    {
        _corrade = corrade;
    }

    public void Dispose()
    {
        _configuration.PropertyChanged -= Configuration_PropertyChanged;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (global::CorradeConfiguration.CorradeConfiguration)sender;
    }

    public bool Process(string message)
    {
        // A null or empty message returns false without touching the dictionary.
        return !string.IsNullOrEmpty(message) && (_configuration.ScriptLanguage switch
        {
            "JSON" => ParseJSON(message),
            _ => ParseWAS(message)
        });
    }

    private static IEnumerable<(string, string)> FormDecode(string message)
    {
        foreach (var (key, value) in KeyValue.Decode(message))
            yield return (WebUtility.UrlDecode(key), WebUtility.UrlDecode(value));
    }

    private bool ParseWAS(string message)
    {
        try
        {
            // TryAdd keeps the first value when a key repeats. Because FormDecode is lazy, pairs
            // added before a decoding failure remain in the dictionary even though false is
            // returned.
            foreach (var (key, value) in FormDecode(message))
            {
                TryAdd(key, value);
            }
        }
        catch
        {
            return false;
        }

        return true;
    }

    private bool ParseJSON(string message)
    {
        try
        {
            foreach (var (key, value) in
                     JsonConvert.DeserializeObject<IDictionary<string, object>>(message))
                switch (value)
                {
                    // JSON arrays are stored as string arrays, and all other values are stored as
                    // Json.NET produced them.
                    case JArray inventory:
                        TryAdd(key, inventory.ToObject<string[]>());
                        break;
                    default:
                        TryAdd(key, value);
                        break;
                }
        }
        catch
        {
            return false;
        }

        return true;
    }
}
