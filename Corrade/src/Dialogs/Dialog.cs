/*
 * Base for handlers that each answer one kind of instant-message dialog. DialogAssemblies finds
 * every subclass by reflection and builds it through a public constructor taking Corrade, the
 * configuration, the log and a cancellation token. It files each one under its Type and later
 * calls Execute with the message. The base holds those shared objects, follows configuration
 * changes, and leaves unsubscribing to each subclass's Dispose(bool) override before it calls the
 * base.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Dialogs
{
    /// <summary>
    /// Abstract dialog class.
    /// </summary>
    public abstract class Dialog : IDisposable
    {
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;
        private bool _disposedValue;

        /// <summary>
        /// Dictionary key in DialogAssemblies; a second subclass reporting the same value is
        /// refused registration and disposed.
        /// </summary>
        public abstract InstantMessageDialog Type { get; }

        public abstract Task Execute(InstantMessageEventArgs e, params object[] args);

        protected Dialog(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribe for configuration change.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// The configuration object raising PropertyChanged replaces the stored reference, so later
        /// reads see that object.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!_disposedValue)
            {
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
    }
}
