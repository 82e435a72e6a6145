/*
 * Turns property changes on the configuration object into two outward signals: the public
 * OnConfigurationChanged event, carrying the changed property's name, and a dispatch to
 * notification assemblies under the "configuration" key. The local event is raised synchronously
 * first, and the assembly dispatch is awaited after it.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Helpers;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using CorradeConfiguration;

namespace Corrade.Events
{
    public class ConfigurationChanged : Event
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Raised with the changed property's name before the notification dispatch starts; the
        /// null-conditional invoke makes it a no-op when nobody subscribes.
        /// </summary>
        public event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;

        public ConfigurationChanged(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += OnConfigurationPropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // No null check here, so this relies on the constructor having set _configuration.
            _configuration.PropertyChanged -= OnConfigurationPropertyChanged;
            base.Dispose(disposing);
        }

        private async void OnConfigurationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender becomes the held configuration before subscribers run, so anything
            // reading it during the event sees the object that changed.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
            // Sits outside the try, so subscribers run to completion before the assembly dispatch
            // begins.
            OnConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs(e.PropertyName));
            try
            {
                await _corrade.NotificationAssemblies.Execute("configuration", e);
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (NullReferenceException)
            {
            }
        }
    }
}
