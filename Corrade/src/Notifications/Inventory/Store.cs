using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Notifications.Inventory
{
    /// <summary>
    /// An entry added to, changed in or removed from the agent's inventory store.
    /// </summary>
    public sealed class Store : Notification
    {
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Store()
        {
        }

        public Store(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "store";

        protected override async Task ExecuteNotification(params object[] args)
        {
            var (action, entry) = args[0] switch
            {
                InventoryObjectAddedEventArgs added => ("add", added.Obj),
                InventoryObjectUpdatedEventArgs updated => ("update", updated.NewObject),
                InventoryObjectRemovedEventArgs removed => ("remove", removed.Obj),
                _ => (null, null)
            };
            if (entry is null)
                return;

            NotificationData?.Invoke(this, new NotificationDataEventArgs(new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"action", action},
                {"item", entry.UUID},
                {"name", entry.Name},
                {"parent", entry.ParentUUID},
                {"folder", entry is InventoryFolder}
            }));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
