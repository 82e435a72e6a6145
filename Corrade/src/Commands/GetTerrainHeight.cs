/*
 * Returns terrain heights for a rectangle of a simulator, either the current one or a region named
 * case-insensitively among connected simulators, once all of that simulator's parcels have been
 * requested within the timeout. Each height is yielded as its own string. The constructor
 * subscribes to configuration changes so the stored configuration follows the sender, and Dispose
 * removes that subscription.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

#endregion

namespace Corrade.Commands
{
    namespace SimulatorCommands
    {
        public class GetTerrainHeight : Command
        {
            private readonly CancellationToken _cancellationToken;
            private readonly Corrade _corrade;
            private CorradeConfiguration.CorradeConfiguration _configuration;
            private Logging.Log _log;

            public GetTerrainHeight()
            {
            }

            public GetTerrainHeight(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
                CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
            {
                _corrade = corrade;
                _configuration = configuration;
                _log = log;
                _cancellationToken = cancellationToken;
                // This subscription is undone in Dispose; without that, the configuration would
                // keep a reference to this command.
                _configuration.PropertyChanged += Configuration_PropertyChanged;
            }

            protected override void Dispose(bool disposing)
            {
                // The parameterless constructor leaves _configuration null, so Dispose must not
                // unsubscribe in that case.
                if (_configuration != null)
                {
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;
                }

                base.Dispose(disposing);
            }

            public override string Name => "getterrainheight";
            public override IEnumerable<string> Permissions => new[] {"land"};

            protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
                ScriptInput args,
                int millisecondsTimeout)
            {
                var simulator = _corrade.Network.CurrentSim;
                // Once a region is given, the current simulator is no longer a fallback: an
                // unmatched name leaves null and ends with RegionNotFound.
                if (args.GetAs("region", out string region))
                {
                    simulator = _corrade.Network.Simulators.FirstOrDefault(sim =>
                        string.Equals(sim.Name, region, StringComparison.OrdinalIgnoreCase));
                }

                if (simulator == null)
                    throw new CommandException(Error.RegionNotFound);

                // Heights are only read after this request succeeds; a false result stops the
                // command with a parcel timeout error.
                if (!await Services.RequestAllSimParcels(_corrade, simulator, millisecondsTimeout,
                        _cancellationToken))
                    throw new CommandException(Error.TimeoutGettingParcels);

                if (!args.GetAs("southwest", out OpenMetaverse.Vector3 southwest))
                {
                    // Without corners the rectangle spans 0 to 255 on both x and y, with z set to
                    // 0.
                    southwest = new OpenMetaverse.Vector3(0, 0, 0);
                }

                if (!args.GetAs("northeast", out OpenMetaverse.Vector3 northeast))
                {
                    northeast = new OpenMetaverse.Vector3(255, 255, 0);
                }

                var heights = Services.GetTerrainHeight(simulator, southwest, northeast);

                // Formatting with en-US culture keeps a point as the decimal separator whatever
                // the host locale, so a height of 23.5 yields "23.5".
                foreach (var result in heights.Select(value => value.ToString(OpenMetaverse.Types.Utils.EnUsCulture)))
                {
                    yield return result;
                }
            }

            private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // The sender replaces the stored configuration, and the cast throws if an event
                // comes from any other type.
                _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
            }
        }
    }
}
