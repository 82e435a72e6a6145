/*
 * Keeps a plain-text log of conference chat, with one file per conference session, and lets
 * callers search it by message pattern or filter it by time and sender name. Append writes one
 * formatted line per message. Search and Get scan every file in the log directory and parse each
 * line back with a regex that fits the written layout. All three share one semaphore held by this
 * instance, so writes and reads made through it never overlap. The held configuration reference is
 * replaced whenever the configuration raises a change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Helpers.Globalization;
using Corrade.Helpers.IO;
using Corrade.Logging;
using Corrade.Properties;
using Strings = Corrade.Properties.Strings;
using Corrade.Tracking;
using CorradeConfiguration;
using Extensions = Corrade.Helpers.Globalization.Extensions;

namespace Corrade.ChatLogs
{
    public class ConferenceMessage : Chat
    {
        /// <summary>
        /// Fields are timestamp, first name, last name and message; the single spaces and the " : "
        /// separator are what the regex below splits on.
        /// </summary>
        private const string ConferenceMessageStringFormat = "{0} {1} {2} : {3}";
        private readonly CancellationToken _cancellationToken;
        private readonly string _conferenceMessageLogPath = global::Corrade.Constants.Files.ConferenceMessageLogPath;
        /// <summary>
        /// Parses a stored line back into its parts. For "05-03-2024 14:07:09 Test User : hi" the
        /// lazy timestamp cannot stop early, because the next group allows only letters and digits
        /// and must be followed by a space. So Timestamp is "05-03-2024 14:07:09", then Test, User
        /// and hi. A name holding any other character keeps the line from matching.
        /// </summary>
        private readonly Regex _conferenceMessageLogRegex = new("^(?<Timestamp>[0-9\\-:\\sT]+?) (?<FirstName>[a-zA-Z0-9]+?) (?<LastName>[a-zA-Z0-9]+?) : (?<Message>.+?)$", RegexOptions.Compiled);
        /// <summary>
        /// A lock with one slot that serialises appends, searches and reads within this instance
        /// only.
        /// </summary>
        private readonly SemaphoreSlim _conferenceMessageSemaphore = new(1, 1);
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;

        public ConferenceMessage(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Keeps _configuration pointing at whichever configuration raised a change; Dispose
            // detaches the handler again.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override Type Type => global::Corrade.ChatLogs.Type.Conference;

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Adopts the sender as the current configuration, so the sender must be a
            // CorradeConfiguration or the cast throws.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }

        public override async Task Append(params object[] args)
        {
            // args[0] must be a Conference; its session ID names the file, so each session gets
            // its own log.
            var conference = (Conference)args[0];
            var file = Path.Combine(_conferenceMessageLogPath, $"{conference.SessionID}.txt");
            // Creates the directory chain for the file; on failure the error is logged and the
            // message is dropped, not thrown.
            if (!global::Corrade.Helpers.IO.Files.CreatePathTo(file, out var ex))
            {
                _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _conferenceMessageLogPath, ex.Message), ex);
                return;
            }
            // The wait sits before the try, so a cancelled wait throws without reaching the
            // finally, which would otherwise release a slot never taken.
            await _conferenceMessageSemaphore.WaitAsync(_cancellationToken);
            try
            {
                // Append mode creates the file or adds to its end, and FileShare.ReadWrite lets
                // other handles keep the file open while the line is written.
                await using var fileStream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                await using var streamWriter = new StreamWriter(fileStream);
                // Writes a day-first date such as "05-03-2024 14:07:09", which Get reads back day
                // first whatever the culture.
                await streamWriter.WriteLineAsync(string.Format(ConferenceMessageStringFormat, global::Corrade.Helpers.Globalization.Extensions.ToUTC(DateTime.Now).ToString("dd-MM-yyyy HH:mm:ss"), conference.FirstName, conference.LastName, conference.Message));
            }
            catch (Exception ex2)
            {
                _log.Error(new LogMessage(Strings.Could_not_write_log_file, file, ex2.Message), ex2);
            }
            finally
            {
                // Guarding the release stops a SemaphoreFullException from escaping the finally.
                try
                {
                    _conferenceMessageSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                }
            }
        }

        /// <summary>
        /// Ignores group and args and scans every conference file; each hit is the whole stored
        /// line whose message part matches regex, not only the message text.
        /// </summary>
        public override async Task<IEnumerable<string>?> Search(CorradeConfiguration.Group? group, Regex regex, params object[] args)
        {
            var matches = new List<string>();
            try
            {
                // Ensures the directory exists so the enumeration has something to list; a failure
                // returns null, which differs from an empty list meaning no hits.
                Directory.CreateDirectory(_conferenceMessageLogPath);
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _conferenceMessageLogPath, ex.Message), ex);
                return null;
            }
            foreach (var file in Directory.EnumerateFiles(_conferenceMessageLogPath))
            {
                // The lock is taken per file, so an append can run between two files and a long
                // scan does not hold writers out for its whole length.
                await _conferenceMessageSemaphore.WaitAsync(_cancellationToken);
                try
                {
                    await using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var streamReader = new StreamReader(fileStream);
                    while (!streamReader.EndOfStream)
                    {
                        var line = await streamReader.ReadLineAsync();
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }
                        // Lines in another layout have no Message capture and are skipped silently
                        // here, whereas Get logs them.
                        var match = _conferenceMessageLogRegex.Match(line);
                        if (!match.Groups["Message"].Success)
                        {
                            continue;
                        }
                        var message = match.Groups["Message"].Captures[0].Value;
                        if (regex.IsMatch(message))
                        {
                            matches.Add(line);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read error on one file is logged and the loop moves on, so the result can
                    // still hold hits from the other files.
                    _log.Error(new LogMessage(Strings.Could_not_search_log_file, file, ex.Message), ex);
                }
                finally
                {
                    try
                    {
                        _conferenceMessageSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                    }
                }
            }
            return matches;
        }

        /// <summary>
        /// args must hold at least four strings: from date, to date, first name and last name. Null
        /// or empty ones switch off their filter.
        /// </summary>
        public override async Task<IEnumerable<string>?> Get(CorradeConfiguration.Group? group, params object[] args)
        {
            // An empty or unparsable bound widens to the extreme value, so passing only a to date
            // returns everything up to it.
            if (string.IsNullOrEmpty((string)args[0]) || !TryParseTimestamp((string)args[0], out var from))
            {
                from = DateTime.MinValue;
            }
            if (string.IsNullOrEmpty((string)args[1]) || !TryParseTimestamp((string)args[1], out var to))
            {
                to = DateTime.MaxValue;
            }
            var firstname = (string)args[2];
            var lastname = (string)args[3];
            var matches = new List<string>();
            try
            {
                Directory.CreateDirectory(_conferenceMessageLogPath);
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _conferenceMessageLogPath, ex.Message), ex);
                return null;
            }
            foreach (var file in Directory.EnumerateFiles(_conferenceMessageLogPath))
            {
                await _conferenceMessageSemaphore.WaitAsync(_cancellationToken);
                try
                {
                    await using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var streamReader = new StreamReader(fileStream);
                    while (!streamReader.EndOfStream)
                    {
                        var line = await streamReader.ReadLineAsync();
                        // Blank lines and lines in a foreign layout are reported as garbled and
                        // left out of the result.
                        if (!_conferenceMessageLogRegex.IsMatch(line))
                        {
                            _log.Error(new LogMessage(Strings.Garbled_line_in_file, file, line));
                            continue;
                        }
                        var match = _conferenceMessageLogRegex.Match(line);
                        // Both bounds are inclusive, and a line whose stored timestamp does not
                        // parse skips the date filter and is still kept.
                        if (TryParseTimestamp(match.Groups["Timestamp"].Captures[0].Value, out var timestamp))
                        {
                            if (timestamp < from || timestamp > to)
                            {
                                continue;
                            }
                        }
                        // Name filters compare ordinally while ignoring case, so "test" matches a
                        // stored "Test".
                        if (!string.IsNullOrEmpty(firstname))
                        {
                            if (!string.Equals(match.Groups["FirstName"].Captures[0].Value, firstname,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                        }
                        if (!string.IsNullOrEmpty(lastname))
                        {
                            if (!string.Equals(match.Groups["LastName"].Captures[0].Value, lastname,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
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
                        _conferenceMessageSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                    }
                }
            }
            return matches;
        }
    }
}
