/*
 * Converts a group instant message into notification data: the first argument carries the message
 * and the second the group it belongs to. The sender's display name is split into a first and a
 * last name before the dictionary is built. If the name cannot be split, an error is logged and
 * the notification stops there. The configuration reference is kept current through
 * PropertyChanged until Dispose unsubscribes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Cache;
using Corrade.Events;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.Communication
{
    public sealed class Group : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;

        public Group()
        {
        }

        public Group(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "group";

        protected override async Task ExecuteNotification(params object[] args)
        {
            var e = (InstantMessageEventArgs) args[0];
            // Only the group's Name is read from this second argument.
            var currentGroup = (CurrentGroup) args[1];
            // A resolution failure is logged and nothing is raised, so a message from a sender
            // whose name does not resolve never reaches listeners.
            if (!Grid.Helpers.TryGetFullName(e.IM.FromAgentName, out var fullName))
            {
                _log.Error(new LogMessage(Strings.Failed_resolving_full_name, e.IM.FromAgentName));
                return;
            }

            // Item1 and Item2 of the resolved name become firstname and lastname.
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", e.IM.FromAgentID},
                {"firstname", fullName.Item1},
                {"lastname", fullName.Item2},
                {"message", e.IM.Message},
                {"group", currentGroup.Name}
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
