/*
 * Looks up the parcel at a given position in a region, asks the grid for that parcel's dwell, and
 * yields the result as a single string. The position defaults to the agent's own position, and the
 * region defaults to the current simulator. The parcel is found first, and its LocalID is then
 * used for the dwell request on the same simulator. Any failed step throws a CommandException. The
 * configuration reference is refreshed through a PropertyChanged subscription that Dispose
 * removes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.ParcelCommands
{
    public class GetParcelDwell : Command
    {
        public GetParcelDwell()
        {
        }

        public GetParcelDwell(
            Corrade corrade,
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

        private readonly Corrade _corrade;
        private readonly CancellationToken _cancellationToken;
        private Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so this check keeps
            // Dispose from failing on such an instance.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getparceldwell";

        public override IEnumerable<string> Permissions => new[] { "land" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // When only a region is given, the agent's position in its current simulator is reused
            // as the position in that other region.
            if (!args.GetAs("position", out Vector3 position))
            {
                position = _corrade.Self.SimPosition;
            }

            OpenMetaverse.Simulator sim = _corrade.Network.CurrentSim;
            if (args.GetAs("region", out string region))
            {
                // The name match ignores case, and FirstOrDefault yields null when no connected
                // simulator matches, which leads to RegionNotFound.
                sim = _corrade.Network.Simulators.FirstOrDefault(currentSim =>
                    string.Equals(currentSim.Name, region, StringComparison.OrdinalIgnoreCase));
            }

            if (sim is null)
            {
                throw new CommandException(Error.RegionNotFound);
            }

            var result = await Grid.Services.GetParcelAtPosition(
                _corrade, sim, position, millisecondsTimeout,
                _cancellationToken);

            if (!result.Item1)
            {
                throw new CommandException(Error.CouldNotFindParcel);
            }

            // A LocalID only identifies a parcel within its own simulator, so the same sim is
            // passed here.
            var dwellResult = await Grid.Services.GetParcelDwell(
                _corrade, sim, result.Item2.LocalID, millisecondsTimeout,
                _cancellationToken);

            if (!dwellResult.Item1)
            {
                throw new CommandException(Error.CouldNotGetParcelDwell);
            }

            // The en-US culture keeps the number format the same whatever the host's locale is.
            yield return dwellResult.Item2.ToString(OpenMetaverse.Types.Utils.EnUsCulture);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
