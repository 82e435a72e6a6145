/*
 * Applies new terrain start heights and height ranges for the four region corners through an
 * estate request. The command refuses unless the bot is an estate manager or the region owner. It
 * reads the eight current values from the simulator, overlays any values given by position in the
 * data CSV, and sends all eight in one call. A configuration change event swaps in the new
 * configuration object, and disposal unhooks that handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.SimulatorCommands
{
    /// <summary>
    /// Manages setting region terrain heights.
    /// </summary>
    public class SetRegionTerrainHeights : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the sender of each
        /// change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public SetRegionTerrainHeights()
        {
        }

        public SetRegionTerrainHeights(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken) : base(
            corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                // Removes the handler added in the constructor so the configuration no longer
                // references this command.
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "setregionterrainheights";
        public override IEnumerable<string> Permissions => new[]
        {
            "land"
        };

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Check if estate-management powers are available for this sim.
            if (!_corrade.Network.CurrentSim.IsEstateManager &&
                _corrade.Network.CurrentSim.SimOwner != _corrade.Self.AgentID)
            {
                throw new CommandException(Error.NoEstatePowersForCommand);
            }

            // Current values in the order the estate call expects: start height then range for
            // corners 00, 01, 10 and 11. Each one fills any slot the caller leaves out.
            var simHeights = new List<float>
            {
                _corrade.Network.CurrentSim.TerrainStartHeight00,
                _corrade.Network.CurrentSim.TerrainHeightRange00,
                _corrade.Network.CurrentSim.TerrainStartHeight01,
                _corrade.Network.CurrentSim.TerrainHeightRange01,
                _corrade.Network.CurrentSim.TerrainStartHeight10,
                _corrade.Network.CurrentSim.TerrainHeightRange10,
                _corrade.Network.CurrentSim.TerrainStartHeight11,
                _corrade.Network.CurrentSim.TerrainHeightRange11
            };
            var setHeights = new float[8];

            // Without a data argument an empty CSV is used, so all eight slots keep the region's
            // current values.
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            var dataList = data.ToList();

            Parallel.For(0, 8, o =>
            {
                // A slot takes the parsed value only if its field exists, is non-empty and parses
                // as an en-US float. For example, data "20,,abc" sets slot 0 to 20, while slots 1
                // to 7 keep the current values. Each iteration writes only its own index.
                setHeights[o] = !string.IsNullOrEmpty(data.ElementAtOrDefault(o)) &&
                                float.TryParse(dataList[o],
                                    System.Globalization.NumberStyles.Float, OpenMetaverse.Types.Utils.EnUsCulture, out float value)
                    ? value
                    : simHeights[o];
            });

            // All eight values are sent, including unchanged ones.
            _corrade.Estate.SetRegionTerrainHeights(
                setHeights[0],
                setHeights[1],
                setHeights[2],
                setHeights[3],
                setHeights[4],
                setHeights[5],
                setHeights[6],
                setHeights[7]);

            // No output lines are produced; returning without an exception is the only result.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
