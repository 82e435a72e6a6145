/*
 * Answers a script request for the data of one parcel. The position defaults to the agent's own
 * sim position and the region to the current simulator; the parcel is then fetched through the
 * grid services within the caller's timeout, and its fields are streamed back as CSV rows. The
 * constructor subscribes to configuration changes so the stored configuration follows the sender,
 * and Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Commands
{
    namespace ParcelCommands
    {
        public class GetParcelData : Command
        {
            readonly CancellationToken _cancellationToken;
            readonly Corrade _corrade;
            CorradeConfiguration.CorradeConfiguration _configuration;
            Log _log;

            public GetParcelData()
            {
            }

            public GetParcelData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
                // The parameterless constructor leaves _configuration null, so this check keeps
                // Dispose from failing on such an instance.
                if (_configuration != null)
                {
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;
                }
                base.Dispose(disposing);
            }

            public override string Name => "getparceldata";

            public override IEnumerable<string> Permissions => new[] { "land" };

            protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
            {
                Vector3 position;
                // Without a "position" argument, the agent's coordinates within its current
                // simulator are used, even when a different region is named below.
                if (!args.GetAs("position", out position))
                {
                    position = _corrade.Self.SimPosition;
                }

                var simulator = _corrade.Network.CurrentSim;
                string region;
                // Region names match case-insensitively; an unknown name yields null and ends in
                // RegionNotFound rather than falling back to the current simulator.
                if (args.GetAs("region", out region))
                {
                    simulator =
                        _corrade.Network.Simulators.FirstOrDefault(
                            currentSim => string.Equals(currentSim.Name, region, StringComparison.OrdinalIgnoreCase));
                }

                if (simulator == null)
                {
                    throw new CommandException(Error.RegionNotFound);
                }

                var data = await Grid.Services.GetParcelAtPosition(_corrade, simulator, position, millisecondsTimeout,
                    _cancellationToken);
                // Item1 reports whether a parcel was found; Item2 carries the parcel that gets
                // serialized below.
                if (!data.Item1) throw new CommandException(Error.CouldNotFindParcel);

                CSV output;
                // The caller's "data" CSV, or an empty CSV when absent, is passed to ObjectToCSV
                // together with the parcel.
                if (!args.GetAs("data", out output))
                {
                    output = new CSV();
                }
                foreach (var row in ScriptSerializer.ObjectToCSV(data.Item2, output))
                {
                    yield return row;
                }
            }

            void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
            }
        }
    }
}
