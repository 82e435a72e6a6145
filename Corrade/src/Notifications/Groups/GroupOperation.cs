using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Notifications.Groups
{
    /// <summary>
    /// The agent creating a group, joining or leaving one, or being dropped from one; "action" tells
    /// which, beside the group and whether it succeeded.
    /// </summary>
    public sealed class GroupOperation : Notification
    {
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GroupOperation()
        {
        }

        public GroupOperation(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "groupoperation";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // Joins and leaves come with their kind in the second argument; created and dropped
            // groups have their own arguments.
            var kind = args.Length > 1 && args[1] is object[] { Length: > 0 } operation ? operation[0] as string : null;
            var data = args[0] switch
            {
                GroupCreatedReplyEventArgs created => new Dictionary<string, object>
                {
                    {"action", "create"}, {"group", created.GroupID}, {"success", created.Success},
                    {"message", created.Message}
                },
                GroupDroppedEventArgs dropped => new Dictionary<string, object>
                {
                    {"action", "drop"}, {"group", dropped.GroupID}
                },
                GroupOperationEventArgs changed when kind is not null => new Dictionary<string, object>
                {
                    {"action", kind}, {"group", changed.GroupID}, {"agent", changed.AgentID},
                    {"success", changed.Success}
                },
                _ => null
            };
            if (data is null)
                return;

            data.Add("type", Name);
            data.Add("notification", Name);
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
