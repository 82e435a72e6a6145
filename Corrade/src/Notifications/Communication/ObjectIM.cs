/*
 * Reports an instant message from an object: the first argument's IM fields are copied into a
 * dictionary and raised through NotificationData. Unlike the message, group and region
 * notifications, the sender name is kept whole, with no split into first and last name and so no
 * path that drops the event after logging. The configuration reference follows PropertyChanged
 * until Dispose unsubscribes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.Communication
{
    public sealed class ObjectIM : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public ObjectIM()
        {
        }

        public ObjectIM(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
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

        public override string Name => "objectim";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // Any other argument type throws InvalidCastException inside the async method,
            // faulting the returned task.
            var e = (InstantMessageEventArgs) args[0];
            // The IM session ID is stored under item and FromAgentID under owner; listeners
            // reading these keys receive those values.
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"name", e.IM.FromAgentName},
                {"item", e.IM.IMSessionID},
                {"owner", e.IM.FromAgentID},
                {"message", e.IM.Message}
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration
                = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
