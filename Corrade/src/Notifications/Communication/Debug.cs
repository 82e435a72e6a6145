/*
 * Reports a chat event as a debug notification: ExecuteNotification casts the first argument to
 * ChatEventArgs and raises NotificationData with the source ID under "item", the position and the
 * message. The configuration reference follows PropertyChanged from construction until Dispose
 * unsubscribes.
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
    public sealed class Debug : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Debug()
        {
        }

        public Debug(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "debug";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // No type check is made; a different argument type throws InvalidCastException, which
            // surfaces as a faulted task because the method is async.
            var e = (ChatEventArgs) args[0];
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"item", e.SourceID},
                {"position", e.Position},
                {"message", e.Message}
            };
            // Raised only when at least one handler is attached; otherwise the dictionary is
            // dropped.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Replaces the held configuration with whichever object raised the change.
            _configuration
                = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
