/*
 * Keeps a plain-text log of group chat, with one file per group, written from incoming instant
 * messages and read back by pattern search or by time and sender filters. Append names the file
 * after the cached group's ID. Search and Get instead resolve the configured group's name to its
 * UUID through the grid and open that one file. The written layout and the parsing regex must
 * agree, and one semaphore per instance orders the write and both reads. The held configuration is
 * replaced whenever it raises a change notice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Helpers.Globalization;
using Corrade.Helpers.IO;
using Corrade.Logging;
using Corrade.Properties;
using Strings = Corrade.Properties.Strings;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.ChatLogs
{
    public class GroupMessage : Chat
    {
        /// <summary>
        /// Layout of a stored line: timestamp, first name, last name, then " : " and the message
        /// text. Changing it breaks the regex below.
        /// </summary>
        private const string GroupMessageStringFormat = "{0} {1} {2} : {3}";
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly string _groupMessageLogPath = global::Corrade.Constants.Files.GroupMessageLogPath;
        /// <summary>
        /// Splits a stored line into Timestamp, FirstName, LastName and Message. For "05-03-2024
        /// 14:07:09 Test User : hello" those are the date and time, Test, User and hello. Names
        /// holding anything but ASCII letters and digits keep the line from matching.
        /// </summary>
        private readonly Regex _groupMessageLogRegex = new("^(?<Timestamp>[0-9\\-:\\sT]+?) (?<FirstName>[a-zA-Z0-9]+?) (?<LastName>[a-zA-Z0-9]+?) : (?<Message>.+?)$", RegexOptions.Compiled);
        /// <summary>
        /// A lock with one slot, shared by Append, Search and Get of this instance only.
        /// </summary>
        private readonly SemaphoreSlim _groupMessageSemaphore = new SemaphoreSlim(1, 1);
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GroupMessage(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // This subscription keeps _configuration current; Dispose detaches it so the
            // configuration's event no longer refers to this object.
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

        public override Type Type => global::Corrade.ChatLogs.Type.Group;

        public override async Task Append(params object[] args)
        {
            // args[0] is the received instant message and args[1] the cached group it belongs to;
            // a null message writes nothing.
            var imEvent = (InstantMessageEventArgs)args[0];
            if (imEvent == null)
            {
                return;
            }
            var group = (Cache.CurrentGroup)args[1];
            // Splits the sender's name into the first and last parts written on the line; a name
            // that cannot be split is logged and the message is not stored.
            if (!global::Corrade.Grid.Helpers.TryGetFullName(imEvent.IM.FromAgentName, out var fullname))
            {
                _log.Error(new LogMessage(Strings.Failed_resolving_full_name, imEvent.IM.FromAgentName));
                return;
            }
            // Files are named by the group's ID, which has to equal the UUID that Search and Get
            // resolve from the group name for them to find this file.
            var file = Path.Combine(_groupMessageLogPath, $"{group.Id}.txt");
            if (!global::Corrade.Helpers.IO.Files.CreatePathTo(file, out var ex))
            {
                _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _groupMessageLogPath, ex.Message), ex);
                return;
            }
            // Acquired outside the try, so a cancellation during the wait never reaches the
            // finally and its release.
            await _groupMessageSemaphore.WaitAsync(_cancellationToken);
            try
            {
                // Append mode creates or extends the file, and shared read and write access lets
                // concurrent readers keep it open.
                await using var fileStream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                await using var streamWriter = new StreamWriter(fileStream);
                // Writes a day-first date such as "05-03-2024 14:07:09", which Get later reads
                // back day first whatever the culture.
                await streamWriter.WriteLineAsync(string.Format(GroupMessageStringFormat, global::Corrade.Helpers.Globalization.Extensions.ToUTC(DateTime.Now).ToString("dd-MM-yyyy HH:mm:ss"), fullname.Item1, fullname.Item2, imEvent.IM.Message));
            }
            catch (Exception ex2)
            {
                _log.Error(new LogMessage(Strings.Could_not_write_log_file, file, ex2.Message), ex2);
            }
            finally
            {
                // Catching SemaphoreFullException keeps a surplus release from escaping the
                // finally.
                try
                {
                    _groupMessageSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                }
            }
        }

        public override async Task<IEnumerable<string>?> Search(CorradeConfiguration.Group? group, Regex regex, params object[] args)
        {
            // Without a group there is no file to read, so null is returned instead of an empty
            // list.
            if (group == null)
            {
                return null;
            }
            // Turns the configured group name into its UUID through the grid, bounded by the
            // services timeout and the shared cancellation token.
            var (succeeded, groupUUID, error) = await Resolvers.GroupNameToUUID(_corrade, group.Name, Constants.Corrade.servicesTimeout, _cancellationToken);
            if (!succeeded)
            {
                _log.Error(new LogMessage(Strings.Group_resolution_failed, group.Name, error.Message), null);
                return null;
            }
            var file = Path.Combine(_groupMessageLogPath, $"{groupUUID}.txt");
            // Only the directory is ensured here; if the group has never been logged, the open
            // below throws, the error is logged and an empty list comes back.
            if (!global::Corrade.Helpers.IO.Files.CreatePathTo(file, out var ex))
            {
                _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, file, ex.Message), ex);
                return null;
            }
            var matches = new List<string>();
            // Taken only after the name is resolved, so the network lookup does not hold up
            // writers.
            await _groupMessageSemaphore.WaitAsync(_cancellationToken);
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
                    // A line in another layout gives no Message capture and is skipped without
                    // logging.
                    var match = _groupMessageLogRegex.Match(line);
                    if (!match.Groups["Message"].Success)
                    {
                        continue;
                    }
                    var message = match.Groups["Message"].Captures[0].Value;
                    // The caller's pattern is tried on the message text only, yet the whole line,
                    // with its timestamp and names, is returned.
                    if (regex.IsMatch(message))
                    {
                        matches.Add(line);
                    }
                }
            }
            catch (Exception ex2)
            {
                _log.Error(new LogMessage(Strings.Could_not_search_log_file, file, ex2.Message), ex2);
            }
            finally
            {
                try
                {
                    _groupMessageSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                }
            }
            return matches;
        }

        /// <summary>
        /// args[0] and args[1] are the from and to date strings, and args[2] and args[3] are the
        /// first and last names. Empty or null values disable the matching filter.
        /// </summary>
        public override async Task<IEnumerable<string>?> Get(CorradeConfiguration.Group? group, params object[] args)
        {
            if (group == null)
            {
                return null;
            }
            // Same resolution as Search; a failure returns null before the date and name arguments
            // are read.
            var (succeeded, groupUUID, error) = await Resolvers.GroupNameToUUID(_corrade, group.Name, Constants.Corrade.servicesTimeout, _cancellationToken);
            if (!succeeded)
            {
                _log.Error(new LogMessage(Strings.Group_resolution_failed, group.Name, error), null);
                return null;
            }
            var file = Path.Combine(_groupMessageLogPath, $"{groupUUID}.txt");
            if (!global::Corrade.Helpers.IO.Files.CreatePathTo(file, out var ex))
            {
                _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, file, ex.Message), ex);
                return null;
            }
            // A missing or unparsable from bound becomes DateTime.MinValue and a missing to bound
            // DateTime.MaxValue, so one-sided ranges work.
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
            await _groupMessageSemaphore.WaitAsync(_cancellationToken);
            try
            {
                await using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var streamReader = new StreamReader(fileStream);
                while (!streamReader.EndOfStream)
                {
                    var line = await streamReader.ReadLineAsync();
                    // Empty lines and lines in another layout are logged as garbled and excluded.
                    if (!_groupMessageLogRegex.IsMatch(line))
                    {
                        _log.Error(new LogMessage(Strings.Garbled_line_in_file, file, line));
                        continue;
                    }
                    var match = _groupMessageLogRegex.Match(line);
                    // Bounds are inclusive; a line whose own timestamp fails to parse bypasses the
                    // date filter and stays eligible.
                    if (TryParseTimestamp(match.Groups["Timestamp"].Captures[0].Value, out var timestamp))
                    {
                        if (timestamp < from || timestamp > to)
                        {
                            continue;
                        }
                    }
                    // Ordinal comparison that ignores case, so "TEST" selects lines stored with
                    // "Test".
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
            catch (Exception ex2)
            {
                // A read error ends the scan early, but lines gathered before it are still
                // returned.
                _log.Error(new LogMessage(Strings.Could_not_search_log_file, file, ex2.Message), ex2);
            }
            finally
            {
                try
                {
                    _groupMessageSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                }
            }
            return matches;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Adopts the sender as the current configuration; the cast throws if anything other
            // than a CorradeConfiguration raises this event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
