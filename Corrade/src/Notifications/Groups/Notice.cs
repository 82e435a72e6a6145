using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Notifications.Groups
{
    /// <summary>
    /// A group notice the agent received, with its sender, subject, message and attachment.
    /// </summary>
    public sealed class Notice : Notification
    {
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Notice()
        {
        }

        public Notice(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "notice";

        protected override async Task ExecuteNotification(params object[] args)
        {
            var notice = (Tracking.GroupNotice)args[0];
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", notice.AgentID},
                {"firstname", notice.FirstName},
                {"lastname", notice.LastName},
                {"group", notice.Group.Name},
                {"subject", notice.Subject},
                {"message", notice.Message},
                {"attachment", notice.Attachment},
                {"session", notice.SessionID}
            };
            // The asset type and folder mean something only when an item is attached.
            if (notice.Attachment)
            {
                data.Add("asset", notice.AssetType);
                data.Add("folder", notice.FolderID);
            }

            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
