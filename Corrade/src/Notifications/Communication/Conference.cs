/*
 * Builds a notification dictionary from a tracked conference message and raises NotificationData
 * with it. The agent, first and last name, message, conference name and session all come straight
 * from the object in the first argument. The configuration is tracked through its PropertyChanged
 * event from construction until Dispose.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;

namespace Corrade.Notifications.Communication
{
    public sealed class Conference : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Conference()
        {
        }

        public Conference(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Paired with the removal in Dispose, so the configuration does not keep this instance
            // alive through its event.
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

        public override string Name => "conference";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // The global:: prefix starts name lookup at the root, so Corrade is read as the
            // namespace rather than the Corrade type this class also uses; a first argument of any
            // other type throws InvalidCastException, faulting the returned task.
            var conference = (global::Corrade.Tracking.Conference) args[0];
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", conference.AgentID},
                {"firstname", conference.FirstName},
                {"lastname", conference.LastName},
                {"message", conference.Message},
                {"name", conference.Name},
                {"session", conference.SessionID}
            };
            // Raised only when at least one handler is attached.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration
                = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
