using System;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;

namespace Corrade.Events
{
    /// <summary>
    /// Base for every event handler that EventAssemblies discovers by reflection. A subclass must
    /// expose a public constructor taking (Corrade, CorradeConfiguration, Log, CancellationToken),
    /// or it is never loaded.
    /// </summary>
    public abstract class Event : IDisposable
    {
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Logging.Log _log;

        protected Event(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log, CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            // Listen for configuration changes.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Handle changes to the configuration.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copy back the configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        #region IDisposable Support

        private bool disposedValue;

        /// <summary>
        /// Only records that disposal happened. Subclasses detach their own handlers before calling
        /// this.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }

        #endregion
    }
}
