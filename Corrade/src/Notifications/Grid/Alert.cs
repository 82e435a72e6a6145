/*
 * Turns an alert message from the grid into a notification. ExecuteNotification reads the first
 * argument as AlertMessageEventArgs and raises NotificationData with a dictionary that holds the
 * notification name as both type and notification, plus the alert text. The configuration passed
 * in is tracked through its PropertyChanged event until Dispose detaches the handler.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.GridNotifications
{
    public sealed class Alert : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Alert()
        {
        }

        public Alert(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so the handler is only
            // detached when the full constructor has attached it.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "alert";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // This is a direct cast, so an argument of any other type throws InvalidCastException
            // instead of being skipped.
            AlertMessageEventArgs e = (AlertMessageEventArgs) args[0];
            Dictionary<string, object> notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"message", e.Message}
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Replaces the stored configuration with whichever object raised the event; a sender
            // of another type makes this cast throw.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
