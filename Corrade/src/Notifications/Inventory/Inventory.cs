using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Notifications.Inventory
{
    /// <summary>
    /// Inventory offered to the agent, an item the grid sent it, or the answer to an offer of the
    /// agent's, with who and what it was.
    /// </summary>
    public sealed class Inventory : Notification
    {
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Inventory()
        {
        }

        public Inventory(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "inventory";

        protected override async Task ExecuteNotification(params object[] args)
        {
            var data = args[0] switch
            {
                InventoryObjectOfferedEventArgs offered => new Dictionary<string, object>
                {
                    {"action", "offer"}, {"agent", offered.Offer.FromAgentID}, {"name", offered.Offer.FromAgentName},
                    {"item", offered.ObjectID}, {"asset", offered.AssetType}, {"message", offered.Offer.Message},
                    {"session", offered.Offer.IMSessionID}, {"task", offered.FromTask}
                },
                ItemReceivedEventArgs received => new Dictionary<string, object>
                {
                    {"action", "receive"}, {"item", received.Item.UUID}, {"asset", received.Item.AssetType},
                    {"message", received.Item.Name}
                },
                InstantMessageEventArgs answer => new Dictionary<string, object>
                {
                    {"action", answer.IM.Dialog}, {"agent", answer.IM.FromAgentID},
                    {"name", answer.IM.FromAgentName}, {"message", answer.IM.Message},
                    {"session", answer.IM.IMSessionID}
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
