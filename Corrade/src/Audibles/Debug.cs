/*
 * Handles debug chat events by passing them on unchanged to the notification assemblies under the
 * notification name "debug". Besides that, it only keeps its own copy of the configuration
 * current.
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
    public class Debug : Audible
    {
        /// <summary>
        /// The base keeps its fields private, so this class holds its own copies and attaches its
        /// own configuration handler.
        /// </summary>
        private readonly Corrade _corrade;
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public Debug(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            // Add configuration changed event handler.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Detaches this class's configuration handler before the base marks the instance disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Registers this handler for ChatType.Debug in the loader's dictionary.
        /// </summary>
        public override ChatType Type => ChatType.Debug;

        public override async Task Execute(ChatEventArgs e, params object[] args)
        {
            // Cancellation, disposal and null-reference failures while notifying are swallowed, so
            // these cases end quietly. Other exceptions still reach the caller.
            try
            {
                // Wrap data of the debug event to a notification event.
                await _corrade.NotificationAssemblies.Execute("debug", e);
            }
                // Fail if other task modifies the task queue.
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

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
