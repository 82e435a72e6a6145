using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Notifications.Groups
{
    /// <summary>
    /// A member joining or parting one of the configured groups, as the group member cache finds it.
    /// </summary>
    public sealed class Membership : Notification
    {
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Membership()
        {
        }

        public Membership(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "membership";

        protected override async Task ExecuteNotification(params object[] args)
        {
            var (action, member) = args[0] switch
            {
                Cache.GroupMemberJoinedEventArgs joined => ("joined", joined.GroupMember),
                Cache.GroupMemberPartedEventArgs parted => ("parted", parted.GroupMember),
                _ => (null, null)
            };
            if (member is null)
                return;

            NotificationData?.Invoke(this, new NotificationDataEventArgs(new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"action", action},
                {"group", member.Group},
                {"agent", member.Id},
                {"firstname", member.FirstName},
                {"lastname", member.LastName}
            }));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
