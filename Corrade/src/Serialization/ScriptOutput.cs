/*
 * Turns a command's result dictionary into text in the configured script language. "JSON" goes to
 * Newtonsoft; any other value, including one that is unset, uses a key-value form where each key
 * and value is URL-encoded first. The configuration reference stays current through the
 * PropertyChanged handler, and Dispose removes that handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CorradeConfiguration;
using Newtonsoft.Json;

namespace Corrade.Serialization;

/// <summary>
///     Process script output.
/// </summary>
public class ScriptOutput : IDisposable
{
    private global::CorradeConfiguration.CorradeConfiguration _configuration;

    public ScriptOutput()
    {
    }

    /// <summary>
    ///     Represents a data response from a script command.
    /// </summary>
    /// <param name="configuration">a Corrade configuration instance</param>
    public ScriptOutput(global::CorradeConfiguration.CorradeConfiguration configuration) : this()
    {
        _configuration = configuration;
        // With this subscription, Process reads the configuration object that last raised a
        // change, not only the one passed in here.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public void Dispose()
    {
        _configuration.PropertyChanged -= Configuration_PropertyChanged;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Keeping the sender means later Process calls see a changed ScriptLanguage.
        _configuration = (global::CorradeConfiguration.CorradeConfiguration)sender;
    }

    public string Process(IDictionary<string, object> message)
    {
        if (message is null)
        {
            return null;
        }

        string serialized;
        switch (_configuration.ScriptLanguage)
        {
            case "JSON":
                serialized = JsonConvert.SerializeObject(message);
                break;
            case "WAS":
            default:
                var result = new Dictionary<string, string>();
                foreach (var (k, v) in message)
                {
                    var key = System.Net.WebUtility.UrlEncode(k);
                    // Keys that encode to an empty string are skipped, so they never appear in the
                    // output.
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }

                    switch (v)
                    {
                        // A string sequence is joined into one CSV string first, and the whole CSV
                        // text is URL-encoded as a single value.
                        case IEnumerable<string> p:
                            var csv = new CSV(p);
                            var encoded_csv = System.Net.WebUtility.UrlEncode((string)csv);
                            result.Add(key, encoded_csv);
                            break;
                        default:
                            if (v is not null)
                            {
                                var value = v.ToString();
                                var encoded_value = System.Net.WebUtility.UrlEncode(value);
                                result.Add(key, encoded_value);
                                break;
                            }

                            // A null value keeps its key with an empty value rather than being
                            // dropped.
                            result.Add(key, string.Empty);
                            break;
                    }
                }

                serialized = KeyValue.Encode(result);
                break;
        }

        return serialized;
    }
}
