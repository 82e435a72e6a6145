using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;

namespace Corrade.Notifications.Movement
{
    /// <summary>
    /// Handles lures.
    /// </summary>
    public sealed class Lure : Notification
    {
        /// <summary>
        /// Used to signal cancellation.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// The Corrade log.
        /// </summary>
        private readonly Log _log;

        /// <summary>
        /// The Corrade configuration.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// The Corrade instance.
        /// </summary>
        private Corrade _corrade;

        /// <summary>
        /// The parameterless constructor leaves every field null. Dispose copes with this through
        /// its null check on the configuration.
        /// </summary>
        public Lure()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="corrade">Corrade instance.</param>
        /// <param name="configuration">Corrade configuration.</param>
        /// <param name="log">Corrade log instance.</param>
        /// <param name="cancellationToken">Used to signal cancellation.</param>
        public Lure(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade,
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
        public override string Name => "lure";

        /// <summary>
        /// The notification handler.
        /// </summary>
        /// <param name="args">The arguments passed to the notification.</param>
        /// <returns></returns>
        protected override async Task ExecuteNotification(params object[] args)
        {
            // args[0] must be an InstantMessageEventArgs, or the cast throws InvalidCastException.
            var im = (InstantMessageEventArgs)args[0];
            var agentName = im.IM.FromAgentName;
            // The sender's name must split into a first and last name. Otherwise the lure is
            // logged and dropped, and no notification is sent.
            if (!agentName.TryGetFullName(out (string FirstName, string LastName) fullName))
            {
                // There is no exception to attach, so null is passed.
                _log.Error(new LogMessage(new object[] { Strings.Failed_resolving_full_name, agentName }), null);
                return;
            }

            // The agent and session IDs are passed unconverted. The message text is sent as
            // received.
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", im.IM.FromAgentID},
                {"firstname", fullName.FirstName},
                {"lastname", fullName.LastName},
                {"message", im.IM.Message},
                {"session", im.IM.IMSessionID}
            };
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
