using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Notifications.Groups
{
    /// <summary>
    /// A soft ban added to or removed from a group; the second argument is true for an added ban.
    /// </summary>
    public sealed class SoftBan : Notification
    {
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public SoftBan()
        {
        }

        public SoftBan(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "softban";

        protected override async Task ExecuteNotification(params object[] args)
        {
            var softBan = (Tracking.GroupSoftBan)args[0];
            NotificationData?.Invoke(this, new NotificationDataEventArgs(new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"action", (bool)args[1] ? "added" : "removed"},
                {"group", softBan.Group},
                {"agent", softBan.AgentID},
                {"firstname", softBan.FirstName},
                {"lastname", softBan.LastName},
                {"note", softBan.Note}
            }));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
