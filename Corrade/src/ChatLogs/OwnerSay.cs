/*
 * Records owner-say chat in one text file per source ID and retrieves it either by testing a
 * caller's regular expression against each message's text or by filtering on a time range and the
 * sender's name. Append writes a timestamp, the sender's name and the text on one line. Search and
 * Get read every file in the log directory and parse lines with _ownerSayLogRegex. One single-slot
 * SemaphoreSlim serialises all writes and per-file reads on this instance.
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
/// This class encapsulates functionality that deals with owner say logging.
/// </summary>
public class OwnerSay : Chat
{
    /// <summary>
    /// Defines the way owner say logs are stored.
    /// </summary>
    private const string OwnerSayStringFormat = "{0} {1} : {2}";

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
    private GridClient _corrade;

    /// <summary>
    /// The path to ownersay chat logs.
    /// </summary>
    private readonly string _ownerSayLogPath = Constants.Files.OwnersayLogPath;

    /// <summary>
    /// The regular expression to parse an owner say log.
    /// </summary>
    private readonly Regex _ownerSayLogRegex = new(
        @"^(?<Timestamp>[0-9\-:\sT]+?) (?<FirstName>[a-zA-Z0-9]+)\s?(?<LastName>[a-zA-Z0-9\s]*?) : (?<Message>.+?)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Owner say message semaphore.
    /// </summary>
    private readonly SemaphoreSlim _ownerSaySemaphore = new(1, 1);

    /// <summary>
    /// Holds the logger to output to.
    /// </summary>
    private readonly Log _log;

    /// <summary>
    /// Initializes an ownersay log writer.
    /// </summary>
    /// <param name="corrade">Corrade client to use.</param>
    /// <param name="configuration">Corrade configuration to use.</param>
    /// <param name="log">a logger to output to.</param>
    /// <param name="cancellationToken">a cancellation token.</param>
    public OwnerSay([NotNull] Corrade corrade,
        [NotNull] CorradeConfiguration.CorradeConfiguration configuration, [NotNull] Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Later configuration changes replace _configuration through this handler until Dispose
        // unsubscribes it.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    /// <summary>
    /// This destroys the log object.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // Unsubscribes from the configuration currently held, not necessarily the one given to the
        // constructor.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }
        base.Dispose(disposing);
    }

    public override Type Type => Type.OwnerSay;

    public override async Task Append(params object[] args)
    {
        // A null argument returns silently; a non-ChatEventArgs argument throws on the cast.
        var chatEvent = (ChatEventArgs)args[0];
        if (chatEvent == null)
        {
            return;
        }
        // Each source ID gets its own file.
        var file = Path.Combine(_ownerSayLogPath, $"{chatEvent.SourceID}.txt");
        // Failure is logged against the log directory and the message is not written.
        if (!Files.CreatePathTo(file, out var ex))
        {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _ownerSayLogPath, ex.Message), ex);
            return;
        }
        // If cancelled, the exception leaves before the try, so Release is not called for a slot
        // never taken.
        await _ownerSaySemaphore.WaitAsync(_cancellationToken);
        try
        {
            // The file is created if absent and appended to; ReadWrite sharing allows concurrent
            // readers.
            await using var fileStream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            await using var streamWriter = new StreamWriter(fileStream);
            // Gives "<timestamp> First Last : text", the same layout the regex expects; the
            // timestamp uses only characters in the Timestamp group's class.
            await streamWriter.WriteLineAsync(string.Format(OwnerSayStringFormat,
                DateTime.Now.ToUTC().ToString("dd-MM-yyyy HH:mm:ss"), chatEvent.FromName, chatEvent.Message));
        }
        catch (Exception exception)
        {
            _log.Error(new LogMessage(Strings.Could_not_write_log_file, file, exception.Message), exception);
        }
        finally
        {
            // Swallows SemaphoreFullException, which Release throws when the count is already one.
            try
            {
                _ownerSaySemaphore.Release();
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
            // Null rather than an empty list signals that the directory could not be created.
            Directory.CreateDirectory(_ownerSayLogPath);
        }
        catch (Exception ex)
        {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _ownerSayLogPath, ex.Message), ex);
            return null;
        }
        foreach (string file in Directory.EnumerateFiles(_ownerSayLogPath))
        {
            // One file per lock acquisition; appends may run between files.
            await _ownerSaySemaphore.WaitAsync(_cancellationToken);
            try
            {
                await using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var streamReader = new StreamReader(fileStream);
                while (!streamReader.EndOfStream)
                {
                    string line = await streamReader.ReadLineAsync();
                    // Skips blank lines silently.
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    // Lines whose name contains anything but letters, digits or spaces fail the
                    // pattern and are skipped without a log entry.
                    Match match = _ownerSayLogRegex.Match(line);
                    if (!match.Groups["Message"].Success)
                    {
                        continue;
                    }
                    // Matching runs on the text after " : " only; a match adds the whole line.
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
                    _ownerSaySemaphore.Release();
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
        // Unset or unparsable start leaves the range open below; args must hold four entries.
        if (string.IsNullOrEmpty(s) || !TryParseTimestamp(s, out var from))
        {
            from = DateTime.MinValue;
        }
        s = (string)args[1];
        // Unset or unparsable end leaves it open above; both ends are inclusive.
        if (string.IsNullOrEmpty(s) || !TryParseTimestamp(s, out var to))
        {
            to = DateTime.MaxValue;
        }
        // Empty or null names impose no name filter.
        var firstname = (string)args[2];
        var lastname = (string)args[3];
        var matches = new List<string>();
        try
        {
            Directory.CreateDirectory(_ownerSayLogPath);
        }
        catch (Exception ex)
        {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _ownerSayLogPath, ex.Message), ex);
            return null;
        }
        foreach (string file in Directory.EnumerateFiles(_ownerSayLogPath))
        {
            await _ownerSaySemaphore.WaitAsync(_cancellationToken);
            try
            {
                await using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var streamReader = new StreamReader(fileStream);
                while (!streamReader.EndOfStream)
                {
                    string line = await streamReader.ReadLineAsync();
                    // Any line not fitting the layout, blank lines included, is logged as garbled
                    // and skipped.
                    if (!_ownerSayLogRegex.IsMatch(line))
                    {
                        _log.Error(new LogMessage(Strings.Garbled_line_in_file, file, line));
                        continue;
                    }
                    Match match = _ownerSayLogRegex.Match(line);
                    // Lines with a stamp TryParseTimestamp cannot read are not excluded by the
                    // range.
                    if (TryParseTimestamp(match.Groups["Timestamp"].Captures[0].Value, out var timestamp) &&
                        (timestamp < from || timestamp > to))
                    {
                        continue;
                    }
                    // Case-insensitive ordinal comparison: "first" matches "First"; one-word
                    // senders have an empty LastName, kept only when lastname is null or empty.
                    if (!string.IsNullOrEmpty(firstname) &&
                        !string.Equals(match.Groups["FirstName"].Captures[0].Value, firstname,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(lastname) && !string.Equals(match.Groups["LastName"].Captures[0].Value, lastname, StringComparison.OrdinalIgnoreCase))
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
                    _ownerSaySemaphore.Release();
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
        // Stores the sender as the new configuration; the cast throws for any other sender type.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
