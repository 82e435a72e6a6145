/*
 * Converts a parcel and the simulator it belongs to into a notification that describes the
 * parcel's name, ownership, sale price, prim counts, bounds and flags. ExecuteNotification expects
 * the parcel as its first argument and the simulator as its second. It raises NotificationData
 * once with the assembled dictionary.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Notifications.Simulator
{
    public sealed class Parcel : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Parcel()
        {
        }

        public Parcel(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "parcel";

        /// <summary>
        /// Skipping the unsubscribe when no configuration is held lets an instance from the
        /// parameterless constructor be disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both positional arguments are cast directly, so the caller must pass the parcel first
        /// and its simulator second.
        /// </summary>
        protected override async Task ExecuteNotification(params object[] args)
        {
            var parcel = (OpenMetaverse.Parcel)args[0];
            var simulator = (OpenMetaverse.Simulator)args[1];
            // Flags and status go through ScriptSerializer and are wrapped in CSV rather than sent
            // as raw enums. The three prim counts are packed in the fixed order total, owner,
            // other, so 120 total, 100 owner and 20 other prims give 120, 100, 20. The bounding
            // box's maximum corner is labelled northeast and its minimum corner southwest.
            var data = new Dictionary<string, object>
            {
                { "type", Name },
                { "notification", Name },
                { "name", parcel.Name },
                { "description", parcel.Desc },
                { "area", parcel.Area },
                { "flags", new CSV(ScriptSerializer.SerializeObject(parcel.Flags)) },
                { "price", parcel.SalePrice },
                { "dwell", parcel.Dwell },
                { "status", new CSV(ScriptSerializer.SerializeObject(parcel.Status)) },
                { "group", parcel.GroupID },
                { "owner", parcel.OwnerID },
                { "primitives", new CSV(new[] { parcel.TotalPrims.ToString(), parcel.OwnerPrims.ToString(), parcel.OtherPrims.ToString() }) },
                { "music", parcel.MusicURL },
                { "region", simulator.Name },
                { "northeast", parcel.AABBMax },
                { "southwest", parcel.AABBMin },
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
