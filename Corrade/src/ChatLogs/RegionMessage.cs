/*
 * Keeps a per-region chat log on disk. Append writes one line per instant message into a text file
 * named after the simulator's ID, and Search and Get scan every file in the log directory, parsing
 * each line back with _regionMessageLogRegex. Search matches a regex against the message part
 * only, while Get filters by date range, first name, last name and region name. One semaphore
 * serializes the write and each per-file scan within this instance, and all three methods read
 * their inputs from positional args arrays whose order callers must keep.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Helpers.Globalization;
using Corrade.Helpers.IO;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;

namespace Corrade.ChatLogs;

public class RegionMessage : Chat {
    /// <summary>
    /// The fields are timestamp, region name, first name and last name, then the message after a
    /// spaced colon; _regionMessageLogRegex must stay in step with this layout or Get reports
    /// written lines as garbled.
    /// </summary>
    private const string RegionMessageStringFormat = "{0} {1} {2} {3} : {4}";
    private readonly CancellationToken _cancellationToken;
    private readonly Log _log;
    private readonly string _regionMessageLogPath = Constants.Files.RegionMessageLogPath;

    /// <summary>
    /// Region is lazy and the names allow only letters and digits, so a multi-word region still
    /// splits correctly: in "05-03-2024 14:07:09 My Region John Doe : hi" the region widens to "My
    /// Region" until " : " follows the last name. A line with an empty message does not match.
    /// </summary>
    private readonly Regex _regionMessageLogRegex =
        new Regex(
            @"^(?<Timestamp>[0-9\-:\sT]+) (?<Region>.+?) (?<FirstName>[a-zA-Z0-9]+?) (?<LastName>[a-zA-Z0-9]+?) : (?<Message>.+?)$",
            RegexOptions.Compiled);

    /// <summary>
    /// One slot shared by Append, Search and Get, so a write and a scan on the same instance never
    /// run at once.
    /// </summary>
    private readonly SemaphoreSlim _regionMessageSemaphore = new SemaphoreSlim(1, 1);
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Corrade _corrade;

    public RegionMessage(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log) {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    /// <summary>
    /// Unhooks the PropertyChanged handler so the configuration no longer holds a reference to this
    /// logger after disposal.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (_configuration is not null) {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override Type Type {
        get => Type.Region;
    }

    /// <summary>
    /// Expects args[0] to be the InstantMessageEventArgs and args[1] the Simulator the message came
    /// from.
    /// </summary>
    public override async Task Append(params object[] args) {
        InstantMessageEventArgs imEvent = (InstantMessageEventArgs)args[0];
        if (imEvent is null)
            return;

        // Senders whose name cannot be split into a first and last name are logged and not
        // written, because the line format needs both.
        if (!Grid.Helpers.TryGetFullName(imEvent.IM.FromAgentName, out (string FirstName, string LastName) name)) {
            _log.Error(new LogMessage(Strings.Failed_resolving_full_name, imEvent.IM.FromAgentName));
            return;
        }

        Simulator simulator = (Simulator)args[1];

        // One file per simulator ID, so messages from different regions go to separate files,
        // while Search and Get still read them all.
        string logFile = Path.Combine(_regionMessageLogPath, $"{simulator.ID}.txt");

        Exception ex;
        // The path is created before the semaphore is taken; if that fails, nothing is written.
        if (!Files.CreatePathTo(logFile, out ex)) {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _regionMessageLogPath, ex.Message),
                ex);
            return;
        }

        // Cancellation throws here, before the try, so the finally never releases a slot that was
        // not taken.
        await _regionMessageSemaphore.WaitAsync(_cancellationToken);
        try {
            // FileShare.ReadWrite lets other handles keep reading or writing the file while this
            // line is appended.
            await using FileStream logFileStream = new FileStream(logFile, FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite);
            await using StreamWriter logFileWriter = new StreamWriter(logFileStream);
            // Timestamp is day-first, e.g. "05-03-2024 14:07:09"; Get parses it back in this
            // form, so a change here changes how date filters match.
            await logFileWriter.WriteLineAsync(
                string.Format(RegionMessageStringFormat, DateTime.Now.ToUTC().ToString("dd-MM-yyyy HH:mm:ss"), simulator.Name, name.FirstName, name.LastName,
                    imEvent.IM.Message
                ));
        } catch (Exception ex2) {
            _log.Error(new LogMessage(Strings.Could_not_write_log_file, logFile,
                ex2.Message), ex2);
        } finally {
            // A SemaphoreFullException on release is caught and ignored, so the finally block
            // itself does not throw.
            try {
                _regionMessageSemaphore.Release();
            } catch (SemaphoreFullException) {
            }
        }
    }

    /// <summary>
    /// Returns every stored line whose message part matches regex, across all region files, or null
    /// if the log directory cannot be created.
    /// </summary>
    public override async Task<IEnumerable<string>> Search(CorradeConfiguration.Group group, Regex regex,
        params object[] args) {
        List<string> matches = [];

        try {
            // CreateDirectory does nothing if the directory already exists, and it ensures
            // EnumerateFiles below has a directory to list.
            Directory.CreateDirectory(_regionMessageLogPath);
        } catch (Exception ex) {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _regionMessageLogPath,
                ex.Message), ex);
            return null;
        }

        foreach (string logFile in Directory.EnumerateFiles(_regionMessageLogPath)) {
            // The slot is held for one whole file and released before the next, so Append can
            // write between files but not while a file is being read.
            await _regionMessageSemaphore.WaitAsync(_cancellationToken);
            try {
                await using FileStream logFileStream = new FileStream(logFile,
                    FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite);
                using StreamReader logFileReader = new StreamReader(logFileStream);
                while (!logFileReader.EndOfStream) {
                    string logLine = await logFileReader.ReadLineAsync();

                    if (string.IsNullOrEmpty(logLine)) {
                        continue;
                    }

                    Match logFileMatch = _regionMessageLogRegex.Match(logLine);
                    // Lines not in the written layout are skipped silently here, whereas Get logs
                    // them as garbled.
                    if (!logFileMatch.Groups[@"Message"].Success) {
                        continue;
                    }

                    // Extract the log line message.
                    string logLineMessage = logFileMatch.Groups[@"Message"].Captures[0].Value;
                    // Only the message is tested, so a pattern that matches just a name or a
                    // region finds nothing.
                    if (!regex.IsMatch(logLineMessage)) {
                        continue;
                    }

                    matches.Add(logLine);
                }
            } catch (Exception ex) {
                // A failure on one file is logged and the scan moves on, so the result can still
                // hold matches from the other files.
                _log.Error(new LogMessage(Strings.Could_not_search_log_file, logFile,
                    ex.Message), ex);
            } finally {
                try {
                    _regionMessageSemaphore.Release();
                } catch (SemaphoreFullException) {
                }
            }
        }

        return matches;
    }

    /// <summary>
    /// The args are afterDate, beforeDate, first name, last name and region name, in that order; an
    /// empty value leaves that filter off.
    /// </summary>
    public override async Task<IEnumerable<string>> Get(CorradeConfiguration.Group group, params object[] args) {
        string afterDate = (string)args[0];
        DateTime fromDate;
        // A missing or unparseable afterDate falls back to DateTime.MinValue, so the range is open
        // on that side.
        if (string.IsNullOrEmpty(afterDate) || !TryParseTimestamp(afterDate, out fromDate)) {
            fromDate = DateTime.MinValue;
        }

        string beforeDate = (string)args[1];
        DateTime toDate;
        if (string.IsNullOrEmpty(beforeDate) || !TryParseTimestamp(beforeDate, out toDate)) {
            toDate = DateTime.MaxValue;
        }

        string firstname = (string)args[2];

        string lastname = (string)args[3];

        string simulator = (string)args[4];

        List<string> matches = [];

        try {
            Directory.CreateDirectory(_regionMessageLogPath);
        } catch (Exception ex) {
            _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _regionMessageLogPath,
                ex.Message), ex);
            return null;
        }

        foreach (string logFile in Directory.EnumerateFiles(_regionMessageLogPath)) {
            await _regionMessageSemaphore.WaitAsync(_cancellationToken);
            try {
                await using FileStream logFileStream = new FileStream(logFile,
                    FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite);
                using StreamReader logFileReader = new StreamReader(logFileStream);
                while (!logFileReader.EndOfStream) {
                    string logLine = await logFileReader.ReadLineAsync();

                    // All log lines must be prefixed with a timestamp.
                    if (!_regionMessageLogRegex.IsMatch(logLine)) {
                        _log.Error(new LogMessage(Strings.Garbled_line_in_file, logFile, logLine));
                        continue;
                    }

                    // Match repeats the IsMatch test to obtain the named groups the filters below
                    // use; the name and region comparisons ignore case and must match the whole
                    // field, so "john" matches "John" but not "Johnny".
                    Match logLineMatch = _regionMessageLogRegex.Match(logLine);

                    // Extract the log line timestamp.
                    DateTime logLineTimestamp;
                    // Both bounds are inclusive, so with fromDate 05-03-2024 00:00:00 a line
                    // stamped exactly then is kept. A line whose timestamp fails to parse passes
                    // the date filter instead of being dropped.
                    if (TryParseTimestamp(logLineMatch.Groups[@"Timestamp"].Captures[0].Value,
                            out logLineTimestamp) &&
                        (logLineTimestamp < fromDate || logLineTimestamp > toDate)) {
                        continue;
                    }

                    // Check first name if applicable.
                    if (!string.IsNullOrEmpty(firstname) &&
                        !string.Equals(logLineMatch.Groups[@"FirstName"].Captures[0].Value,
                            firstname, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    // Check lastname if applicable.
                    if (!string.IsNullOrEmpty(lastname) &&
                        !string.Equals(
                            logLineMatch.Groups[@"LastName"].Captures[0].Value,
                            lastname, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    // Check simulator if applicable.
                    if (!string.IsNullOrEmpty(simulator) &&
                        !string.Equals(logLineMatch.Groups[@"Region"].Captures[0].Value,
                            simulator, StringComparison.OrdinalIgnoreCase)) {
                        // Region is compared with the simulator name that Append writes into the
                        // line, not with the simulator ID that names the file.
                        continue;
                    }

                    matches.Add(logLine);
                }
            } catch (Exception ex) {
                _log.Error(new LogMessage(Strings.Could_not_search_log_file, logFile,
                    ex.Message), ex);
            } finally {
                try {
                    _regionMessageSemaphore.Release();
                } catch (SemaphoreFullException) {
                }
            }
        }

        // Matches follow file enumeration order and, within a file, written order; the list is
        // empty when nothing matches.
        return matches;
    }

    /// <summary>
    /// Replaces the stored configuration with the sender of any property change, whichever property
    /// changed.
    /// </summary>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e) {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
