/*
 * Forwards every friendship offer reported by the friends manager to the notification assemblies
 * under the "friendship" type. The handler is subscribed in the constructor and unsubscribed in
 * Dispose before the base disposal. Cancellation, disposal and null-reference exceptions during
 * sending are swallowed, and a configuration change only replaces the stored configuration object.
 */
using System;
using System.ComponentModel;
using System.Threading;
using OpenMetaverse;
using CorradeConfiguration;

namespace Corrade.Events
{
    public class FriendshipOffered : Event
    {
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public FriendshipOffered(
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

            // Install the event handlers.
            _corrade.Friends.FriendshipOffered += OnFriendshipOffered;
        }

        /// <summary>
        /// Unsubscribing here ensures offers arriving after disposal no longer reach this object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Remove the property changed handler.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            // Remove the event handlers.
            _corrade.Friends.FriendshipOffered -= OnFriendshipOffered;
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
        /// Async void, so the friends manager's event call is not held up by the notification;
        /// other exception types leave the method uncaught.
        /// </summary>
        private async void OnFriendshipOffered(object sender, FriendshipOfferedEventArgs e)
        {
            try
            {
                // The offer arguments are passed on as received; if NotificationAssemblies is
                // null, the NullReferenceException is caught and no notification is sent.
                await _corrade.NotificationAssemblies.Execute("friendship", e);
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
