/*
 * Forwards the login response data as a notification. It carries the server message, account type,
 * agent ID, legacy first and last names, and maximum access level. ExecuteNotification ignores any
 * first argument that is not LoginResponseData, and the configuration reference follows
 * PropertyChanged until Dispose detaches the handler.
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
    public sealed class LoginData : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public LoginData()
        {
        }

        public LoginData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            // detached when the full constructor attached it.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "logindata";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // A type pattern is used rather than a cast, so a null argument or one of another type
            // returns quietly instead of throwing.
            if (args[0] is not LoginResponseData login) return;

            {
                // The response values go in without conversion to strings, which leaves their
                // formatting to whatever handles NotificationData.
                Dictionary<string, object> notificationData = new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"message", login.Message},
                    {"account", login.AccountType},
                    {"id", login.AgentID},
                    {"firstname", login.FirstName},
                    {"lastname", login.LastName},
                    {"access", login.AgentAccessMax}
                };
                NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Replaces the stored configuration with the sender; a sender of another type makes
            // the cast throw.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
