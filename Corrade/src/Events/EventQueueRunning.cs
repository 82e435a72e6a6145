/*
 * Writes an information log entry naming the simulator each time the network layer reports its
 * event queue as running. Unlike the other event classes, it sends no notification. The handler is
 * attached in the constructor and detached in Dispose. The configuration listener only keeps the
 * local configuration field pointing at the object that raised the change.
 */
using System;
using System.ComponentModel;
using System.Threading;
using OpenMetaverse;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;

namespace Corrade.Events
{
    public class EventQueueRunning : Event
    {
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Replaced by the PropertyChanged handler with whichever configuration object raised the
        /// change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public EventQueueRunning(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken
        ) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;

            // Listen for configuration changes.
            _configuration.PropertyChanged += Configuration_PropertyChanged;

            // Install the event queue event handlers.
            _corrade.Network.EventQueueRunning += OnEventQueueRunning;
        }

        /// <summary>
        /// Removes this class's subscriptions first, then lets the base class mark itself disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Remove the property changed handler.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            // Dispose of the event queue event handlers.
            _corrade.Network.EventQueueRunning -= OnEventQueueRunning;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fires on configuration change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copy back the configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// A plain synchronous handler, so the log write finishes before the code that raised the
        /// event continues.
        /// </summary>
        private void OnEventQueueRunning(object sender, EventQueueRunningEventArgs e)
        {
            try
            {
                // Only cancellation and disposal exceptions are caught here; any other exception
                // goes back to the code that raised the event.
                _log.Info(new LogMessage(Strings.Event_queue_running, e.Simulator.Name));
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
