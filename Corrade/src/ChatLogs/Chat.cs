using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Corrade.Logging;

namespace Corrade.ChatLogs;

/// <summary>
/// Base class for pluggable chat-log stores, which ChatAssemblies discovers by reflection.
/// </summary>
public abstract class Chat : IDisposable
{
    private bool _disposedValue;

    /// <summary>
    /// The arguments are ignored here; subclasses keep whatever they need.
    /// </summary>
    protected Chat(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log)
    {
    }

    public abstract Type Type { get; }

    public void Dispose()
    {
        Dispose(true);
    }

    public abstract Task Append(params object[] args);

    public abstract Task<IEnumerable<string>> Search(CorradeConfiguration.Group group, Regex regex,
        params object[] args);

    public abstract Task<IEnumerable<string>> Get(CorradeConfiguration.Group group, params object[] args);

    /// <summary>
    /// Reads a timestamp day first, as the logs write it (or its date alone), else in the invariant
    /// culture, so that no culture reads the day as the month.
    /// </summary>
    protected static bool TryParseTimestamp(string value, out DateTime timestamp) =>
        DateTime.TryParseExact(value, [Constants.Corrade.dateTimeStamp, "dd-MM-yyyy"], CultureInfo.InvariantCulture,
            DateTimeStyles.None, out timestamp) ||
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp);

    /// <summary>
    /// The flag makes repeated disposal harmless; overrides release their own resources.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            _disposedValue = true;
        }
    }
}
