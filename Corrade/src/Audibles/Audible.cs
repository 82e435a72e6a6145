/*
 * Base type for chat handlers. Each subclass names the one ChatType it handles and an asynchronous
 * Execute that runs for a chat event of that type. The constructor keeps the shared bot,
 * configuration, log and cancellation token. A configuration change swaps the changed object in
 * for later reads.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Audibles
{
    public abstract class Audible : IDisposable
    {
        private CancellationToken _cancellationToken;

        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private bool _disposedValue;
        private Log _log;

        protected Audible(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            // Add configuration changed event handler.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        ///     Called when the configuration changed.
        /// </summary>
        /// <param name="sender">the audible instance</param>
        /// <param name="e">event data</param>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Key under which the loader registers the instance, so two subclasses returning the same
        /// value cannot both be registered.
        /// </summary>
        public abstract ChatType Type { get; }

        /// <summary>
        /// Only marks the instance disposed, so repeat calls do nothing. Subclasses release their
        /// own resources and then call this.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposedValue) return;
            _disposedValue = true;
        }

        public void Dispose() => Dispose(true);

        public abstract Task Execute(ChatEventArgs e, params object[] args);
    }
}
