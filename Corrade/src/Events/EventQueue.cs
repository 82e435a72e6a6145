/*
 * Forwards the network layer's event-queue start and stop notices to the notification assemblies
 * under the "CAPS" type. The constructor subscribes both handlers and Dispose removes them before
 * the base class finishes its own disposal. Both handlers are async void: cancellation, disposal
 * and null-reference exceptions are swallowed, and any other exception leaves the handler.
 */
using System;
using System.ComponentModel;
using System.Threading;
using OpenMetaverse;
using CorradeConfiguration;

namespace Corrade.Events
{
    public class EventQueue : Event
    {
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public EventQueue(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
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
            _corrade.Network.EventQueueRunning += Network_EventQueueRunning;
            // These two subscriptions must be matched by the two removals in Dispose. Otherwise
            // the network layer keeps a delegate to this object and goes on calling it after
            // disposal.
            _corrade.Network.EventQueueStopped += Network_EventQueueStopped;
        }

        protected override void Dispose(bool disposing)
        {
            // Remove the property changed handler.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            // Dispose of the event queue event handlers.
            _corrade.Network.EventQueueRunning -= Network_EventQueueRunning;
            _corrade.Network.EventQueueStopped -= Network_EventQueueStopped;
            // The base disposal runs last, after this class's handlers are gone.
            base.Dispose(disposing);
        }

        private async void Network_EventQueueStopped(object sender, EventQueueStoppedEventArgs e)
        {
            try
            {
                // A null NotificationAssemblies is checked first, so a stop notice is simply
                // dropped when there is nothing to notify.
                if (_corrade.NotificationAssemblies != null)
                    await _corrade.NotificationAssemblies.Execute("CAPS", e);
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

        private async void Network_EventQueueRunning(object sender, EventQueueRunningEventArgs e)
        {
            try
            {
                // There is no null check here. A null NotificationAssemblies raises a
                // NullReferenceException, which the empty catch below absorbs, so no notice is
                // sent.
                await _corrade.NotificationAssemblies.Execute("CAPS", e);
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

        /// <summary>
        ///     Fires on configuration change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copy back the configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
