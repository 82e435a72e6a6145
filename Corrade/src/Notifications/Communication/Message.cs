/*
 * Turns a direct instant message into notification data: the sender name from the first argument
 * is split into a first and a last name. The resulting dictionary, with the agent ID and message,
 * is raised through NotificationData. A name that cannot be split is logged as an error and the
 * message is not reported. PropertyChanged keeps the configuration reference current until Dispose
 * unsubscribes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Events;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.Communication
{
    public sealed class Message : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;

        public Message()
        {
        }

        public Message(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The subscription is removed in Dispose; leaving it would keep this instance
            // reachable from the configuration.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "message";

        protected override async Task ExecuteNotification(params object[] args)
        {
            var e = (InstantMessageEventArgs) args[0];
            // A failed resolution ends here after the log entry, so listeners get nothing for this
            // message.
            if (!Grid.Helpers.TryGetFullName(e.IM.FromAgentName, out var fullName))
            {
                _log.Error(new LogMessage(Strings.Failed_resolving_full_name, e.IM.FromAgentName));
                return;
            }

            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", e.IM.FromAgentID},
                {"firstname", fullName.Item1},
                {"lastname", fullName.Item2},
                {"message", e.IM.Message}
            };
            // Raised only with a handler attached.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Casts the sender, so a change event raised by any other type throws
            // InvalidCastException.
            _configuration
                = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
