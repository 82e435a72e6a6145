/*
 * Carries out the toggleparcelflags command: it finds the parcel at a position in a region, sets
 * or clears the parcel flags named in a CSV argument, and sends the updated parcel to the
 * simulator. The position defaults to the agent's own position and the region to the current
 * simulator. The update is sent with the parcel's group made active, and the agent's previous
 * active group is restored afterwards. The configuration field follows change notifications and is
 * unsubscribed on disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Grid;
using Corrade.Helpers.Bits;
using Corrade.Serialization;
using CorradeConfiguration;
using Logging = Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.ParcelCommands
{
    public class ToggleParcelFlags : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public ToggleParcelFlags()
        {
        }

        public ToggleParcelFlags(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => nameof (ToggleParcelFlags).ToLowerInvariant();

        public override IEnumerable<string> Permissions => ["land"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Check if a position was passed and get that position or use the agent's position.
            if (!args.GetAs("position",
                    out Vector3 position))
                position = _corrade.Self.SimPosition;


            // Check if a region was passed and try to get the region.
            OpenMetaverse.Simulator sim = _corrade.Network.CurrentSim;
            // A region name is matched case-insensitively among the connected simulators. A name
            // with no match leaves sim null and fails on the next check, while omitting the name
            // keeps the current simulator. The fallback position is the agent's position in its
            // own region, and it is used unchanged even when another region is named.
            if (args.GetAs("region", out string region))
                sim = _corrade.Network.Simulators
                    .FirstOrDefault(o => string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
            if (sim is null)
                throw new CommandException(Error.RegionNotFound);

            // Attempt to find the parcel at the provided position.
            (bool result, OpenMetaverse.Parcel parcel) = await _corrade.GetParcelAtPosition(
                sim,
                position, millisecondsTimeout, _cancellationToken);

            // If there was an error finding the current parcel, throw an exception.
            if (!result)
                throw new CommandException(Error.CouldNotFindParcel);

            // If no flags were specified, throw an exception.
            if (!args.GetAs("flags", out string o))
                throw new CommandException(Error.NoFlagsProvided);

            // Pairs are grouped by flag name and only the first pair of each group is kept. For
            // example, if one flag is named twice, first with true and then with false, only true
            // is applied.
            foreach (KeyValuePair<string, string> flag in
                     new CSV(o).ToKeyValue().GroupBy(flag => flag.Key).Select(group => group.FirstOrDefault()))
            {
                // A pair is skipped silently when its name does not parse as a ParcelFlags member
                // or its value does not parse as a boolean. No error reports these skipped
                // entries.
                if(!Enum.TryParse(flag.Key, out ParcelFlags f) || !bool.TryParse(flag.Value, out bool v))
                    continue;
                // A value of true sets the flag's bit and false clears it. Flags that are not
                // named keep the values read from the simulator.
                if (v)
                {
                    parcel.Flags.SetMaskFlag(f);
                    continue;
                }
                parcel.Flags.UnsetMaskFlag(f);
            }

            // The agent's active group is saved so it can be restored after the parcel's group has
            // been activated for the update.
            UUID activeGroup = _corrade.Self.ActiveGroup;
            _corrade.Groups.ActivateGroup(parcel.GroupID);
            parcel.Update(sim, true);
            _corrade.Groups.ActivateGroup(activeGroup);
            // The command yields no output; success is signalled only by finishing without an
            // exception.
            yield break;
        }

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
