using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;

namespace Corrade.Notifications.Other
{
    /// <summary>
    /// Handles configuration changes.
    /// </summary>
    public sealed class Configuration : Notification
    {
        /// <summary>
        /// Used to signal cancellation.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// The Corrade configuration.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// The Corrade instance.
        /// </summary>
        private Corrade _corrade;

        /// <summary>
        /// The Corrade log.
        /// </summary>
        private Log _log;

        /// <summary>
        /// The parameterless constructor leaves every field null. Dispose copes with this through
        /// its null check on the configuration.
        /// </summary>
        public Configuration()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="corrade">Corrade instance.</param>
        /// <param name="configuration">Corrade configuration.</param>
        /// <param name="log">Corrade log instance.</param>
        /// <param name="cancellationToken">Used to signal cancellation.</param>
        public Configuration(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) :
            base(corrade, configuration, log, cancellationToken)
        {
            // Set the Corrade instance.
            _corrade = corrade;

            // Set the Corrade configuration.
            _configuration = configuration;

            // Set the Corrade log.
            _log = log;

            // Set the cancellation token.
            _cancellationToken = cancellationToken;

            // Register with events required by the notification.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Unsubscribing removes the configuration's reference to this handler. Without it, the
        /// configuration would keep this instance reachable after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Deregister event handlers from events when disposing.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// The name of the notification.
        /// </summary>
        public override string Name => "configuration";

        /// <summary>
        /// The notification handler.
        /// </summary>
        /// <param name="args">The arguments passed to the notification.</param>
        /// <returns></returns>
        protected override async Task ExecuteNotification(params object[] args)
        {
            // args[0] must be an EventArgs, or the cast throws InvalidCastException. Event types
            // other than PropertyChangedEventArgs produce nothing.
            switch ((EventArgs)args[0])
            {
                // Only the name of the changed property is sent, never its new value. Subscribers
                // wanting the value have to read it from the configuration themselves.
                case PropertyChangedEventArgs update:
                {
                    Dictionary<string, object> data = new Dictionary<string, object>
                    {
                        {"type", Name},
                        {"notification", Name},
                        {"key", update.PropertyName}
                    };
                    // This is the only place this class emits data. Configuration_PropertyChanged
                    // only refreshes the stored reference.
                    NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
                }
                    break;
            }
        }

        /// <summary>
        /// Handle configuration changes.
        /// </summary>
        /// <param name="sender">The changed configuration.</param>
        /// <param name="e">Not used.</param>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Update configurations on configuration changes.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
