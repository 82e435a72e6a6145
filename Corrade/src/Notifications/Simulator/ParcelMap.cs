/*
 * Publishes a simulator's parcel map, once the simulator reports its parcels downloaded, as a flat
 * list of parcel names, local IDs and approximate region positions. ExecuteNotification walks the
 * 64 by 64 parcel grid in parallel and looks up each cell's local ID in the simulator's parcel
 * dictionary. It scales the cell indices to region coordinates with MapValueToRange and collects
 * the results under a lock. NotificationData is then raised once.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Notifications.Simulator
{
    public sealed class ParcelMap : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Logging.Log _log;

        public ParcelMap()
        {
        }

        public ParcelMap(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "parcelmap";

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            var packet = (SimParcelsDownloadedEventArgs)args[0];
            var locations = new List<string>();
            var locationsLock = new object();
            // All 4096 cells are visited, so a parcel that covers many cells appears once per
            // cell. Because the cells are processed in parallel, the order of the triples in the
            // list is not fixed.
            Parallel.ForEach(Enumerable.Range(0, 64).SelectMany(first => Enumerable.Range(0, 64),
                (first, second) => new {X = first, Y = second}), i =>
            {
                // The grid is indexed row first by Y, then by X.
                var localID = packet.Simulator.ParcelMap[i.Y, i.X];
                if (!packet.Simulator.Parcels.TryGetValue(localID, out var parcel))
                {
                    // A cell whose local ID has no matching parcel is skipped.
                    return;
                }
                var regionXCoordinate = MapValueToRange(i.X, 0, 63, 0, 256);
                var regionYCoordinate = MapValueToRange(i.Y, 0, 63, 0, 256);
                lock (locationsLock)
                {
                    locations.AddRange(new[]
                    {
                        parcel.Name, localID.ToString(),
                        new Vector3d(regionXCoordinate, regionYCoordinate, 0).ToString()
                    });
                }
            });

            var data = new Dictionary<string, object>
            {
                { "type", Name },
                { "notification", Name },
                { "region", packet.Simulator.Name },
                { "parcelmap", locations }
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Linear rescale in integer arithmetic, with the multiplication done before the division
        /// so results truncate. For example, cell 63 maps to 256, cell 32 to 8192 / 63 = 130, and
        /// cell 1 to 4.
        /// </summary>
        public static int MapValueToRange(int value, int xMin, int xMax, int yMin, int yMax)
            => yMin + (yMax - yMin) * (value - xMin) / (xMax - xMin);
    }
}
