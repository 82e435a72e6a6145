using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Notifications.Groups
{
    /// <summary>
    /// A group invitation the agent received, with who sent it, the group and its fee.
    /// </summary>
    public sealed class Invite : Notification
    {
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Invite()
        {
        }

        public Invite(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _configuration = configuration;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "invite";

        protected override async Task ExecuteNotification(params object[] args)
        {
            var invite = (Tracking.GroupInvite)args[0];
            NotificationData?.Invoke(this, new NotificationDataEventArgs(new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", invite.AgentID},
                {"firstname", invite.FirstName},
                {"lastname", invite.LastName},
                {"group", invite.Group.Name},
                {"session", invite.SessionID},
                {"fee", invite.Fee}
            }));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
