/*
 * Reports both login progress and logout under one notification name, told apart by the action
 * value. ExecuteNotification maps a LoginProgressEventArgs to status, failure reason and message,
 * and maps a LoggedOutEventArgs to the inventory items it lists. Any other argument is dropped,
 * and both kinds carry the Corrade version. The configuration reference follows PropertyChanged
 * until Dispose detaches the handler.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.GridNotifications
{
    public sealed class Login : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Login()
        {
        }

        public Login(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            // The parameterless constructor leaves _configuration null, so it is only unsubscribed
            // when it was set.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "login";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // The switch expression yields null for unrecognised types, so a single guard below
            // can skip them.
            Dictionary<string, object> notificationData = args[0] switch
            {
                LoginProgressEventArgs login => new Dictionary<string, object>()
                {
                    {"type", Name},
                    {"notification", Name},
                    {"action", "login"},
                    {"version", Constants.Corrade.CorradeVersion},
                    {"status", login.Status.ToString()},
                    {"fail", login.FailReason},
                    {"message", login.Message}
                },
                LoggedOutEventArgs logout => new Dictionary<string, object>()
                {
                    {"type", Name},
                    {"notification", Name},
                    {"action", "logout"},
                    {"version", Constants.Corrade.CorradeVersion},
                    {"item", logout.InventoryItems.Select(item => item.ToString())}
                },
                _ => null
            };

            // An argument that is neither login progress nor logout ends here with no
            // notification.
            if (notificationData is null) return;

            // The logout item list is a lazy LINQ projection, so each item's ToString runs when a
            // consumer enumerates it, not at this point.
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
