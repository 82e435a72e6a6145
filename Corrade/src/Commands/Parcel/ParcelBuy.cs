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
using OpenMetaverse.Types;

namespace Corrade.Commands.ParcelCommands
{
    /// <summary>
    /// Command for buying land parcels
    /// </summary>
    public class ParcelBuy : Command
    {
        private readonly Corrade _corrade;
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public ParcelBuy()
        {
        }

        public ParcelBuy(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override string Name => "parcelbuy";
        public override IEnumerable<string> Permissions => ["land"];

        /// <summary>
        /// Runs the purchase checks in order and sends a single buy request; nothing is yielded, so
        /// success means the request was sent, not that the sale completed.
        /// </summary>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Get group UUID from UUID or name.
            var (successGroupUUID, groupUUID, exceptionGroupUUID) = await Resolvers.GroupNameToUUID(_corrade, group.Name, millisecondsTimeout, _cancellationToken);
            // Groups are resolved by name, so an unknown or ambiguous group name stops the command
            // before any region or parcel lookup.
            if (!successGroupUUID)
                throw exceptionGroupUUID;

            // Get the parcel position or use the position of the avatar.
            if (!args.GetAs("position", out Vector3 simPosition))
            {
                simPosition = _corrade.Self.SimPosition;
            }

            // Get the region simulator based on the input or fall back to the current region.
            var sim = _corrade.Network.CurrentSim;
            if (args.GetAs("region", out string region))
            {
                // Region names match without regard to case; a name the agent is not connected to
                // leaves sim null and ends in RegionNotFound.
                sim = _corrade.Network.Simulators.FirstOrDefault(o =>
                    string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
            }

            if (sim == null)
            {
                throw new CommandException(Error.RegionNotFound);
            }

            // Check if deeding to group or to personal inventory.
            if (args.GetAs("forgroup", out bool forGroup) && forGroup)
            {
                // Check that the agent has permissions to deed to group.
                if (!await Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.LandDeed,
                        millisecondsTimeout, _cancellationToken))
                {
                    throw new CommandException(Error.NoGroupPowerForCommand);
                }
            }
            
            // Check if the agent should try to roll back the credit for existing parcel.
            if (!args.GetAs("removecontribution", out bool removeContribution))
            {
                // Contribution removal defaults to true when the argument is absent; only an
                // explicit false keeps it.
                removeContribution = true;
            }

            // Grab parcel information for the parcel at the position in the region.
            var (success, parcel) = await Services.GetParcelAtPosition(_corrade, sim, simPosition, millisecondsTimeout,
                _cancellationToken);
            if (!success)
            {
                throw new CommandException(Error.CouldNotFindParcel);
            }
            
            // Get the parcel ID based on the region and position.
            var parcelID =
                await _corrade.Parcels.RequestRemoteParcelIDAsync(simPosition, sim.Handle, sim.ID, _cancellationToken);

            // Check that we have the parcel UUID.
            if (parcelID == UUID.Zero)
            {
                throw new CommandException(Error.CouldNotFindParcel);
            }
            
            // Check if the parcel is for sale.
            if (!parcel.Flags.HasFlag(ParcelFlags.ForSale) && parcel.AuthBuyerID != _corrade.Self.AgentID)
            {
                throw new CommandException(Error.ParcelNotForSale);
            }

            // Balance is refreshed and compared only on Second Life; on other grids the price is
            // not checked against funds before buying.
            if (Grid.Helpers.IsSecondLife(_corrade))
            {
                // Update the balance to be up to date.
                if (!await Services.UpdateBalance(_corrade, millisecondsTimeout, _cancellationToken))
                {
                    throw new CommandException(Error.UnableToObtainMoneyBalance);
                }

                // Check if the agent has enough money to buy the parcel.
                if (_corrade.Self.Balance < parcel.SalePrice)
                {
                    throw new CommandException(Error.InsufficientFunds);
                }
            }

            // Check permissions.
            if ((parcel.SalePrice != 0) && !group.Permissions.Contains("economy"))
            {
                throw new CommandException(Error.NoCorradePermissions);
            }
            
            // Buy the parcel.
            _corrade.Parcels.Buy(sim, parcel.LocalID, forGroup, groupUUID, removeContribution, parcel.Area,
                parcel.SalePrice);

            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the newest configuration instance that raised the change event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
