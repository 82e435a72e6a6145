/*
 * Watches the configuration file on disk and raises OnConfigurationFileChanged when it is written.
 * A FileSystemWatcher over the working directory, filtered to the configuration file name and to
 * last-write changes, feeds OnFileSystemEvent, which routes each notice through a
 * ScheduledContinuation instead of raising the event at once. Dispose detaches and disposes the
 * watcher together with the configuration subscription.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Corrade.Constants;
using Corrade.Helpers;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using CorradeConfiguration;
using Strings = Corrade.Properties.Strings;

namespace Corrade.Events
{
    public class ConfigurationFileChanged : Event
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// One instance shared by every file notice, so all Changed events are scheduled through
        /// the same continuation.
        /// </summary>
        private readonly ScheduledContinuation _scheduledContinuation;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private FileSystemWatcher _configurationWatcher;

        public ConfigurationFileChanged(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            _scheduledContinuation = new ScheduledContinuation();
            _configuration.PropertyChanged += Configuration_PropertyChanged;

            log.Info(new LogMessage(Strings.Setting_up_configuration_watcher));
            // The filter argument is the configuration file name, so writes to other files in the
            // directory are ignored; EnableRaisingEvents in the initializer starts watching
            // immediately.
            _configurationWatcher = new FileSystemWatcher(Files.CurrentWorkingDirectory,
                Files.CorradeConfigurationFile)
            {
                NotifyFilter = NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _configurationWatcher.Changed += OnFileSystemEvent;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            // Setting the watcher to null after disposal makes a second Dispose skip this block
            // rather than detach and dispose it twice.
            if (_configurationWatcher is not null)
            {
                _configurationWatcher.Changed -= OnFileSystemEvent;
                _configurationWatcher.Dispose();
                _configurationWatcher = null;
            }

            base.Dispose(disposing);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
        {
            // A single save can raise several LastWrite notices; each one goes through the
            // scheduler with 1000 rather than raising the event directly.
            _scheduledContinuation.Schedule(1000, () => OnConfigurationFileChanged?.Invoke(this, new ConfigurationFileChangedEventArgs()));
        }

        /// <summary>
        /// Subscribers learn only that the file changed, since the args are empty; they must read
        /// the file again themselves.
        /// </summary>
        public event EventHandler<ConfigurationFileChangedEventArgs> OnConfigurationFileChanged;
    }
}
