/*
 * Reports display name changes. ExecuteNotification casts its first argument to
 * DisplayNameUpdateEventArgs and raises NotificationData with the previous name, the new display
 * name, the agent ID, the legacy first and last names, and whether the name is the default one.
 * The configuration reference follows PropertyChanged until Dispose detaches the handler.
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
    public sealed class DisplayName : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public DisplayName()
        {
        }

        public DisplayName(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            // The parameterless constructor leaves _configuration null and never subscribes, so
            // there is nothing to detach in that case.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "displayname";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // This is a direct cast, so an argument of another type throws instead of being
            // ignored.
            DisplayNameUpdateEventArgs e = (DisplayNameUpdateEventArgs) args[0];
            // The default flag goes through bool.ToString, so consumers receive "True" or "False"
            // rather than a boolean; the other values keep their own types.
            Dictionary<string, object> notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"old", e.OldDisplayName},
                {"new", e.DisplayName.DisplayName},
                {"id", e.DisplayName.ID},
                {"firstname", e.DisplayName.LegacyFirstName},
                {"lastname", e.DisplayName.LegacyLastName},
                {"default", e.DisplayName.IsDefaultDisplayName.ToString()}
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Replaces the stored configuration with the sender; a sender of another type makes
            // the cast throw.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
