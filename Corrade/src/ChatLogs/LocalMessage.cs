/*
 * Logs local chat heard by the client to one text file per simulator name and reads those files
 * back, either by testing a caller's regular expression against each message's text or by
 * filtering on a time range and the speaker's name. Each stored line holds a timestamp, the
 * speaker's name, the audible level in parentheses and the message. Search and Get parse that
 * layout with _localMessageLogRegex. A single-slot SemaphoreSlim serialises writes and per-file
 * reads made through this instance.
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
/// This class encapsulates functionality that deals with local message logging.
/// </summary>
public class LocalMessage : Chat
{
    /// <summary>
    /// Defines the way local chat logs are stored.
    /// </summary>
    private const string LocalMessageStringFormat = "{0} {1} ({2}) : {3}";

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
    /// The path to local chat logs.
    /// </summary>
    private readonly string _localMessageLogPath = Constants.Files.LocalMessageLogPath;

    /// <summary>
    /// The regular expression to parse a local message logs.
    /// </summary>
    private readonly Regex _localMessageLogRegex = new(
        @"^(?<Timestamp>[0-9\-:\sT]+?) (?<FirstName>[a-zA-Z0-9]+)\s?(?<LastName>[a-zA-Z0-9\s]*?) \((?<AudibleLevel>[^\s]+?)\) : (?<Message>.+?)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Local message semaphore.
    /// </summary>
    private readonly SemaphoreSlim _localMessageSemaphore = new(1, 1);

    /// <summary>
    /// Holds the logger to output to.
    /// </summary>
    private readonly Log _log;

    /// <summary>
    /// Initializes and local message log writer.
    /// </summary>
    /// <param name="corrade">Corrade client to use.</param>
    /// <param name="configuration">Corrade configuration to use.</param>
    /// <param name="log">a logger to output to.</param>
    /// <param name="cancellationToken">a cancellation token.</param>
    public LocalMessage([NotNull] Corrade corrade,
        [NotNull] CorradeConfiguration.CorradeConfiguration configuration, [NotNull] Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Keeps _configuration pointed at the latest configuration object; Dispose removes the
        // subscription.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    /// <summary>
    /// This destroys the log object.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // Detaches from the current configuration, which Configuration_PropertyChanged may have
        // swapped since construction.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }
        base.Dispose(disposing);
    }

    public override Type Type => Type.Local;

    public override async Task Append(params object[] args)
    {
        // A null first argument makes Append do nothing; an argument of another type makes the
        // cast throw.
        var chatEvent = (ChatEventArgs)args[0];
        if (chatEvent == null)
        {
            return;
        }
        // All chat heard in one simulator accumulates in a file named after that simulator.
        var file = Path.Combine(_localMessageLogPath, $"{chatEvent.Simulator.Name}.txt");
        // On failure the error is logged and the chat line is dropped without acquiring the
        // semaphore.
        if (!Files.CreatePathTo(file, out var ex))
        {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _localMessageLogPath, ex.Message), ex);
            return;
        }
        // A cancelled wait throws before the try block, so no unowned slot is released.
        await _localMessageSemaphore.WaitAsync(_cancellationToken);
        try
        {
            // Append mode creates the file on first use; ReadWrite sharing lets Search and Get
            // readers coexist with this writer.
            await using var fileStream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            await using var streamWriter = new StreamWriter(fileStream);
            // Produces "<timestamp> First Last (<level>) : text"; the pattern requires the level
            // to contain no whitespace, otherwise the line will not parse later.
            await streamWriter.WriteLineAsync(string.Format(LocalMessageStringFormat,
                DateTime.Now.ToUTC().ToString("dd-MM-yyyy HH:mm:ss"), chatEvent.FromName, chatEvent.AudibleLevel,
                chatEvent.Message));
        }
        catch (Exception exception)
        {
            _log.Error(new LogMessage(Strings.Could_not_write_log_file, file, exception.Message), exception);
        }
        finally
        {
            // A SemaphoreFullException from releasing an already-full semaphore is ignored.
            try
            {
                _localMessageSemaphore.Release();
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
            // If the directory cannot be created, null is returned instead of a list.
            Directory.CreateDirectory(_localMessageLogPath);
        }
        catch (Exception ex)
        {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _localMessageLogPath, ex.Message), ex);
            return null;
        }
        foreach (string file in Directory.EnumerateFiles(_localMessageLogPath))
        {
            // Locks per file, so writes can interleave between files during a long scan.
            await _localMessageSemaphore.WaitAsync(_cancellationToken);
            try
            {
                await using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var streamReader = new StreamReader(fileStream);
                while (!streamReader.EndOfStream)
                {
                    string line = await streamReader.ReadLineAsync();
                    // Empty lines are passed over without logging, unlike in Get.
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    // A speaker name with characters outside letters, digits and spaces, or a
                    // level with a space, makes the match fail and the line is skipped.
                    Match match = _localMessageLogRegex.Match(line);
                    if (!match.Groups["Message"].Success)
                    {
                        continue;
                    }
                    // The caller's pattern sees only the message text, not the speaker or level,
                    // but the full line is collected.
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
                    _localMessageSemaphore.Release();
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
        // Missing or unparsable start means no lower bound; fewer than four args throws on
        // indexing.
        if (string.IsNullOrEmpty(s) || !TryParseTimestamp(s, out var from))
        {
            from = DateTime.MinValue;
        }
        s = (string)args[1];
        // Missing or unparsable end means no upper bound; a stamp equal to either bound is still
        // kept.
        if (string.IsNullOrEmpty(s) || !TryParseTimestamp(s, out var to))
        {
            to = DateTime.MaxValue;
        }
        // A null or empty name argument turns that name filter off.
        var firstname = (string)args[2];
        var lastname = (string)args[3];
        var matches = new List<string>();
        try
        {
            Directory.CreateDirectory(_localMessageLogPath);
        }
        catch (Exception ex)
        {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _localMessageLogPath, ex.Message), ex);
            return null;
        }
        foreach (string file in Directory.EnumerateFiles(_localMessageLogPath))
        {
            await _localMessageSemaphore.WaitAsync(_cancellationToken);
            try
            {
                await using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var streamReader = new StreamReader(fileStream);
                while (!streamReader.EndOfStream)
                {
                    string line = await streamReader.ReadLineAsync();
                    // Lines not fitting the layout, empty ones too, are reported as garbled and
                    // left out.
                    if (!_localMessageLogRegex.IsMatch(line))
                    {
                        _log.Error(new LogMessage(Strings.Garbled_line_in_file, file, line));
                        continue;
                    }
                    Match match = _localMessageLogRegex.Match(line);
                    // A stamp that TryParseTimestamp rejects skips the range test, so such lines
                    // pass any range.
                    if (TryParseTimestamp(match.Groups["Timestamp"].Captures[0].Value, out var timestamp) &&
                        (timestamp < from || timestamp > to))
                    {
                        continue;
                    }
                    // Ordinal, case-insensitive comparison; with a one-word speaker the LastName
                    // capture is empty, so only a null or empty lastname keeps the line.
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
                    _localMessageSemaphore.Release();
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
        // Replaces the stored configuration with the sender, which must be a CorradeConfiguration
        // or the cast throws.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
