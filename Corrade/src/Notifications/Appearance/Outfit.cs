/*
 * Maps an OutfitEventArgs into a flat notification dictionary and raises NotificationData. The
 * configuration subscription and Dispose work as in the other appearance notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Notifications.Appearance
{
    public sealed class Outfit : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Logging.Log _log;

        public Outfit()
        {
        }

        public Outfit(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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
            // The null check matters because the parameterless constructor leaves _configuration
            // null.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "outfit";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // args[0] must be an OutfitEventArgs; the cast throws for any other type, and an empty
            // args array throws IndexOutOfRangeException.
            var data = (OutfitEventArgs) args[0];

            // Permissions become a string through PermissionsSerializer, and Inventory, Replace
            // and Entity through ToString. Action, Asset, Creator, Description, Item, Name and
            // Slot go in as they are.
            var data_dictionary = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"action", data.Action},
                {"asset", data.Asset},
                {"creator", data.Creator},
                {"description", data.Description},
                {"inventory", data.Inventory.ToString()},
                {"item", data.Item},
                {"name", data.Name},
                {"permissions", PermissionsSerializer.PermissionsToString(data.Permissions)},
                {"replace", data.Replace.ToString()},
                {"entity", data.Entity.ToString()},
                {"slot", data.Slot}
            };

            NotificationData?.Invoke(this,
                new NotificationDataEventArgs(data_dictionary));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender replaces the stored configuration; the property that changed is ignored.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
