using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Notifications.Movement
{
    /// <summary>
    /// Handles sit/stand events.
    /// </summary>
    public sealed class Sit : Notification
    {
        /// <summary>
        /// Used to signal cancellation.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// The Corrade instance.
        /// </summary>
        private readonly Corrade _corrade;

        /// <summary>
        /// The Corrade configuration.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// The Corrade log.
        /// </summary>
        private Log _log;

        /// <summary>
        /// The parameterless constructor leaves every field null. Dispose copes with this through
        /// its null check on the configuration.
        /// </summary>
        public Sit()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="corrade">Corrade instance.</param>
        /// <param name="configuration">Corrade configuration.</param>
        /// <param name="log">Corrade log instance.</param>
        /// <param name="cancellationToken">Used to signal cancellation.</param>
        public Sit(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade,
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
        public override string Name => "sit";

        /// <summary>
        /// The notification handler.
        /// </summary>
        /// <param name="args">The arguments passed to the notification.</param>
        /// <returns></returns>
        protected override async Task ExecuteNotification(params object[] args)
        {
            // args[0] must be an AvatarSitChangedEventArgs, or the cast throws
            // InvalidCastException.
            var sit = (AvatarSitChangedEventArgs)args[0];
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", sit.Avatar.ID},
                {"firstname", sit.Avatar.FirstName},
                {"lastname", sit.Avatar.LastName},
                {"region", sit.Simulator.Name}
            };
            // The event's region is matched by name, ignoring case, against the simulators
            // currently held by the network layer.
            var simulator = _corrade.Network.Simulators.FirstOrDefault(sim => string.Equals(sim.Name, sit.Simulator.Name, StringComparison.OrdinalIgnoreCase));
            // If no simulator matches, nothing is sent at all, including the keys already built
            // above.
            if (simulator == null)
                return;
            // Seats arrive as local IDs and are mapped to primitives to report their UUIDs. A seat
            // with no known primitive leaves its key out, so "old" and "new" are both optional.
            if (simulator.ObjectsPrimitives.TryGetValue(sit.OldSeat, out var oldPrimitive) && oldPrimitive != null)
            {
                data.Add("old", oldPrimitive.ID);
            }

            if (simulator.ObjectsPrimitives.TryGetValue(sit.SittingOn, out var newPrimitive) && newPrimitive != null)
            {
                data.Add("new", newPrimitive.ID);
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
