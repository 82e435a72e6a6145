using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Notifications.Movement
{
    /// <summary>
    /// Handles teleport events.
    /// </summary>
    public sealed class Teleport : Notification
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
        public Teleport()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="corrade">Corrade instance.</param>
        /// <param name="configuration">Corrade configuration.</param>
        /// <param name="log">Corrade log instance.</param>
        /// <param name="cancellationToken">Used to signal cancellation.</param>
        public Teleport(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade,
            configuration, log, cancellationToken)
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
        public override string Name => "teleport";

        /// <summary>
        /// The notification handler.
        /// </summary>
        /// <param name="args">The arguments passed to the notification.</param>
        /// <returns></returns>
        protected override async Task ExecuteNotification(params object[] args)
        {
            // args[0] must be a TeleportEventArgs, or the cast throws InvalidCastException.
            var teleport = (TeleportEventArgs)args[0];
            // Status and flags are serialised and wrapped as CSV rather than sent as enum values.
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"status", new CSV(ScriptSerializer.SerializeObject(teleport.Status))},
                {"flags", new CSV(ScriptSerializer.SerializeObject(teleport.Flags))},
                {"message", teleport.Message}
            };
            // "region" is present only when the event names a simulator.
            if (teleport.Simulator != null)
            {
                data.TryAdd("region", teleport.Simulator.Name);
            }

            // Boxing a nullable that has a value stores the underlying Vector3, so subscribers
            // never see the Nullable wrapper.
            if (teleport.Position.HasValue)
            {
                data.TryAdd("position", teleport.Position);
            }

            // The method contains no await, so it runs synchronously.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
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
