/*
 * Writes incoming instant messages to one text file per sending agent and reads them back, either
 * by testing a caller's regular expression against each message's text or by filtering on a time
 * range and the sender's name. Append stores each message as a timestamp, the sender's name and
 * the text. Search and Get parse that same line shape again with _instantMessageLogRegex. One
 * single-slot SemaphoreSlim serialises every write and every per-file read made through this
 * instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Helpers.Globalization;
using Corrade.Helpers.IO;
using Corrade.Logging;
using Corrade.Properties;
using JetBrains.Annotations;
using OpenMetaverse;

namespace Corrade.ChatLogs;

/// <summary>
/// This class encapsulates functionality that deals with instant message logging.
/// </summary>
public class InstantMessage : Chat
{
    /// <summary>
    /// Defines the way instant message logs are stored.
    /// </summary>
    private const string InstantMessageStringFormat = "{0} {1} : {2}";

    /// <summary>
    /// Holds the cancellation token.
    /// </summary>
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    /// Configuration from notifications.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;

    /// <summary>
    /// Corrade to interact with.
    /// </summary>
    private Corrade _corrade;

    /// <summary>
    /// The path to instant message logs.
    /// </summary>
    private readonly string _instantMessageLogPath = Constants.Files.InstantMessageLogPath;

    /// <summary>
    /// The regular expression to parse an instant message logs.
    /// </summary>
    private readonly Regex _instantMessageLogRegex = new(
        @"^(?<Timestamp>[0-9\-:\sT]+?) (?<FirstName>[a-zA-Z0-9]+)\s?(?<LastName>[a-zA-Z0-9\s]*?) : (?<Message>.+?)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Instant message semaphore.
    /// </summary>
    private readonly SemaphoreSlim _instantMessageSemaphore = new(1, 1);

    /// <summary>
    /// Holds the logger to output to.
    /// </summary>
    private readonly Log _log;

    /// <summary>
    /// Initializes and instant message log writer.
    /// </summary>
    /// <param name="corrade">Corrade client to use.</param>
    /// <param name="configuration">Corrade configuration to use.</param>
    /// <param name="log">a logger to output to.</param>
    /// <param name="cancellationToken">a cancellation token.</param>
    public InstantMessage([NotNull] Corrade corrade,
        [NotNull] CorradeConfiguration.CorradeConfiguration configuration, [NotNull] Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // From here on, each configuration change swaps _configuration through
        // Configuration_PropertyChanged; Dispose detaches the handler again.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    /// <summary>
    /// This destroys the log object.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // Unsubscribes from whichever configuration is current, which may have replaced the one
        // passed to the constructor.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }
        base.Dispose(disposing);
    }

    public override Type Type => Type.InstantMessage;

    public override async Task Append(params object[] args)
    {
        // The argument is cast directly, so one of another type throws InvalidCastException, while
        // a null argument makes the call a silent no-op.
        var imEvent = (InstantMessageEventArgs)args[0];
        if (imEvent == null)
        {
            return;
        }
        // Each sending agent's messages go to a separate file named after its agent ID.
        string file = Path.Combine(_instantMessageLogPath, $"{imEvent.IM.FromAgentID}.txt");
        // If the directory cannot be made, the error is logged and the message is dropped before
        // the semaphore is touched.
        if (!Files.CreatePathTo(file, out var ex))
        {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _instantMessageLogPath, ex.Message), ex);
            return;
        }
        // Cancellation throws here, before the try block, so the finally never releases a slot
        // that was not taken.
        await _instantMessageSemaphore.WaitAsync(_cancellationToken);
        try
        {
            // Append mode creates a missing file and writes at its end; ReadWrite sharing lets
            // readers keep the file open meanwhile.
            await using var fileStream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            await using var streamWriter = new StreamWriter(fileStream);
            // Yields lines like "<timestamp> First Last : hello"; the day-month-year, 24-hour
            // stamp holds only digits, hyphens, colons and a space, all of which the Timestamp
            // group accepts.
            await streamWriter.WriteLineAsync(string.Format(InstantMessageStringFormat,
                DateTime.Now.ToUTC().ToString("dd-MM-yyyy HH:mm:ss"), imEvent.IM.FromAgentName, imEvent.IM.Message));
        }
        catch (Exception exception)
        {
            _log.Error(new LogMessage(Strings.Could_not_write_log_file, file, exception.Message), exception);
        }
        finally
        {
            // Release throws SemaphoreFullException if the count is already one; that case is
            // swallowed.
            try
            {
                _instantMessageSemaphore.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }
    }

    public override async Task<IEnumerable<string>> Search(CorradeConfiguration.Group group, Regex regex,
        params object[] args)
    {
        var matches = new List<string>();
        try
        {
            // Returns null, not an empty list, when the directory cannot be created, so callers
            // must handle both.
            Directory.CreateDirectory(_instantMessageLogPath);
        }
        catch (Exception ex)
        {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _instantMessageLogPath, ex.Message), ex);
            return null;
        }
        // Matches are grouped file by file in enumeration order, not merged by time.
        foreach (string file in Directory.EnumerateFiles(_instantMessageLogPath))
        {
            // The slot is held for one file at a time, so an Append can run between two files.
            await _instantMessageSemaphore.WaitAsync(_cancellationToken);
            try
            {
                await using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var streamReader = new StreamReader(fileStream);
                while (!streamReader.EndOfStream)
                {
                    string line = await streamReader.ReadLineAsync();
                    // Blank lines are skipped quietly here, whereas Get logs them as garbled.
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    // A line that does not fit the pattern leaves Message unmatched and is
                    // skipped; a sender name containing a hyphen, for example, breaks the match
                    // because the name groups allow only letters, digits and whitespace.
                    Match match = _instantMessageLogRegex.Match(line);
                    if (!match.Groups["Message"].Success)
                    {
                        continue;
                    }
                    // Only the message text is tested, so a pattern aimed at the sender or the
                    // timestamp finds nothing, yet the whole stored line is returned.
                    string message = match.Groups["Message"].Captures[0].Value;
                    if (regex.IsMatch(message))
                    {
                        matches.Add(line);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Could_not_search_log_file, file, ex.Message), ex);
            }
            finally
            {
                try
                {
                    _instantMessageSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                }
            }
        }
        return matches;
    }

    public override async Task<IEnumerable<string>> Get(CorradeConfiguration.Group group, params object[] args)
    {
        string s = (string)args[0];
        // An empty or unparsable start becomes DateTime.MinValue; args needs at least four entries
        // or indexing throws.
        if (string.IsNullOrEmpty(s) || !TryParseTimestamp(s, out var from))
        {
            from = DateTime.MinValue;
        }
        s = (string)args[1];
        // An empty or unparsable end becomes DateTime.MaxValue; bounds are inclusive since only
        // stamps strictly outside them are dropped.
        if (string.IsNullOrEmpty(s) || !TryParseTimestamp(s, out var to))
        {
            to = DateTime.MaxValue;
        }
        var firstname = (string)args[2];
        var lastname = (string)args[3];
        var matches = new List<string>();
        try
        {
            Directory.CreateDirectory(_instantMessageLogPath);
        }
        catch (Exception ex)
        {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _instantMessageLogPath, ex.Message), ex);
            return null;
        }
        foreach (string file in Directory.EnumerateFiles(_instantMessageLogPath))
        {
            await _instantMessageSemaphore.WaitAsync(_cancellationToken);
            try
            {
                await using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var streamReader = new StreamReader(fileStream);
                while (!streamReader.EndOfStream)
                {
                    string line = await streamReader.ReadLineAsync();
                    // Non-matching lines, blank ones included, are logged as garbled and not
                    // returned.
                    if (!_instantMessageLogRegex.IsMatch(line))
                    {
                        _log.Error(new LogMessage(Strings.Garbled_line_in_file, file, line));
                        continue;
                    }
                    Match match = _instantMessageLogRegex.Match(line);
                    // If the stored stamp does not parse, the range check is bypassed and the line
                    // stays eligible.
                    if (TryParseTimestamp(match.Groups["Timestamp"].Captures[0].Value, out var imtimestamp) &&
                        (imtimestamp < from || imtimestamp > to))
                    {
                        continue;
                    }
                    // Case-insensitive, so "first" selects "First Last"; a one-word sender such as
                    // "Object" leaves LastName empty, which only an empty or null lastname
                    // accepts.
                    if (!string.IsNullOrEmpty(firstname) &&
                        !string.Equals(match.Groups["FirstName"].Captures[0].Value, firstname,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(lastname) &&
                        !string.Equals(match.Groups["LastName"].Captures[0].Value, lastname,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    matches.Add(line);
                }
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Could_not_search_log_file, file, ex.Message), ex);
            }
            finally
            {
                try
                {
                    _instantMessageSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                }
            }
        }
        return matches;
    }

    /// <summary>
    /// Reacts to configuration changes by keeping the changed configuration.
    /// </summary>
    /// <param name="sender">the configuration object</param>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Relies on sender being the configuration object itself.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
