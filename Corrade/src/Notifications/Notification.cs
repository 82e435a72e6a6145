/*
 * Base class for each notification kind: a subclass supplies Name and the work in
 * ExecuteNotification, and Execute runs that work and logs any exception instead of letting it
 * escape. Enabled decides whether the notification has anywhere to go. It first applies the
 * configured group restriction and then asks each delivery channel in turn whether it has a
 * listener for Name. The configuration reference is swapped whenever the configuration raises
 * PropertyChanged, and Dispose removes that handler.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Tracking;

namespace Corrade.Notifications
{
    public abstract class Notification : IDisposable
    {
        private readonly Corrade _corrade;
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;
        private bool _disposedValue;
        /// <summary>
        /// Public delegate field that subclasses raise with their data; NotificationAssemblies
        /// subscribes to it to serialise and broadcast that data.
        /// </summary>
        public EventHandler<NotificationDataEventArgs> NotificationData;

        public abstract string Name { get; }

        protected abstract Task ExecuteNotification(params object[] args);

        /// <summary>
        /// The checks stop at the first channel that reports a listener, so later channels are not
        /// queried once one matches; a channel whose server is null counts as having none.
        /// </summary>
        public bool Enabled
        {
            // A null Groups skips the restriction, because the null-conditional yields null and
            // null == false is false; only an explicit false blocks the notification.
            get
            {
                // Check if there are no restrictions on the notification and the group.
                if (_configuration.Groups?.HaveNotification(Name) == false)
                {
                    return false;
                }

                // Check if there are existing HTTP bindings.
                if (_corrade.NotificationBindings.HaveNotification(Name))
                {
                    return true;
                }

                // Check if there are existing MQTT subscriptions.
                if (_corrade.MQTTServer?.HaveNotification(Name) ?? false)
                {
                    return true;
                }

                // Check if there are existing TCP clients.
                if (_corrade.TCPServer?.HaveNotification(Name) ?? false)
                {
                    return true;
                }

                // Check if there are existing UDP subscribers.
                if (_corrade.UDPServer?.HaveNotification(Name) ?? false)
                {
                    return true;
                }

                // Check if there are existing WebSockets clients.
                if (_corrade.WebSocketsServer?.HaveNotification(Name) ?? false)
                {
                    return true;
                }

                // Check if there are other external MQTT subscriptions.
                if (_corrade.TrackedAssemblies is { AreLoaded: true } &&
                    _corrade.TrackedAssemblies.TryGetAssembly<MQTTSubscription>(out var mqttSubscriptions))
                {
                    // A subscription counts only if it has both a client and options and its
                    // notification list contains Name; a null list is treated as no match through
                    // the != true comparison.
                    foreach (var existingMQTTSubscription in mqttSubscriptions)
                    {
                        if (existingMQTTSubscription is not MQTTSubscription
                            {
                                Client: not null,
                                Options: not null
                            } subscription)
                        {
                            continue;
                        }

                        if (subscription.Notifications?.Notification?.Contains(Name) != true)
                        {
                            continue;
                        }

                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Leaves every field unset; notifications created by reflection are built through the
        /// four-argument constructor instead.
        /// </summary>
        protected Notification()
        {
        }

        protected Notification(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler stays attached to this configuration object until Dispose removes it.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Adopts the sender as the current configuration, so later Enabled checks read
            // whichever configuration object raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Any exception from the subclass, cancellation included, is logged with its message and
        /// swallowed, so the returned task completes normally for whoever awaits it.
        /// </summary>
        public async Task Execute(params object[] args)
        {
            try
            {
                await ExecuteNotification(args);
            }
            catch (Exception exception)
            {
                _log.Error(
                    new LogMessage(Strings.Unknown_notification_execution_error, exception.Message),
                    exception);
            }
        }

        /// <summary>
        /// _disposedValue makes repeated calls do nothing; the handler is removed only on the
        /// disposing path, and this class defines no finaliser.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposedValue)
            {
                return;
            }

            if (disposing)
            {
                if (_configuration is not null)
                {
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;
                }
            }

            _disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
