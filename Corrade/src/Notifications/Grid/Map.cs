/*
 * Builds a map notification for a region. ExecuteNotification looks up the region's grid entry by
 * name, downloads its map image texture, converts it from JPEG2000 to PNG and samples terrain
 * heights. It then raises NotificationData with the region name, the PNG as Base64 and the heights
 * as strings. The steps must run in this order because each needs the result of the one before,
 * and any failure logs a message and returns without a notification. The configuration reference
 * follows PropertyChanged until Dispose detaches the handler.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Helpers.Imaging;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Notifications.GridNotifications
{
    public sealed class Map : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Map()
        {
        }

        public Map(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so this check guards the
            // unsubscribe.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "map";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // The first argument must be a Simulator; any other type makes this cast throw.
            OpenMetaverse.Simulator region = (OpenMetaverse.Simulator) args[0];

            // Get the grid region to get the map texture.
            (bool getGridRegionSuccess, GridRegion gridRegion) =
                await Services.GetGridRegion(_corrade, region.Name, Constants.Corrade.servicesTimeout,
                    _cancellationToken);
            if (!getGridRegionSuccess)
            {
                _log.Info(new LogMessage(Strings.Could_not_retrieve_grid_region));
                return;
            }

            (bool downloadHeightTextureSuccess, byte[] heightTexture) =
                await Services.DownloadTexture(_corrade, gridRegion.MapImageID,
                    Constants.Corrade.servicesTimeout, _cancellationToken);
            if (!downloadHeightTextureSuccess)
            {
                _log.Info(new LogMessage(Strings.Unable_to_download_region_texture));
                return;
            }

            byte[] converted;
            try
            {
                // A null result and a thrown exception both count as conversion failure, but they
                // are logged with different messages, so the log shows which case occurred.
                if ((converted =
                        await Converters.Jpeg2000ToImage(heightTexture, ImageFormat.Png, _log)) is null)
                {
                    _log.Info(new LogMessage(Strings.unable_to_convert_to_requested_format));
                    return;
                }
            }
            catch
            {
                _log.Info(new LogMessage(Strings.Unable_to_convert_map_image));
                return;
            }

            // Heights are read from the region object rather than from the downloaded image; the
            // corner vectors span 0 to 255 on X and Y.
            IEnumerable<float> getTerrainHeightResult = Services.GetTerrainHeight(region,
                new Vector3(0f, 0f, 0f),
                new Vector3(255f, 255f, 0f));
            // Heights are formatted with the en-US culture so the decimal separator is a period,
            // for example 23.5 rather than 23,5, whatever the host's culture.
            Dictionary<string, object> notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"region", region.Name},
                {"texture", System.Convert.ToBase64String(converted)},
                {"height", getTerrainHeightResult.Select(o => o.ToString(Utils.EnUsCulture))}
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
