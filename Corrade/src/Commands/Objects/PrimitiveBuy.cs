/*
 * Buys an in-world primitive on behalf of the command's group and places it in an inventory
 * folder. It resolves the group's UUID, finds the primitive, and checks that the primitive is for
 * sale. A nonzero price also needs the group's "economy" permission. On Second Life it refreshes
 * the money balance and compares it with the price first. The buy request then goes to the
 * simulator holding the primitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;

namespace Corrade.Commands.Objects
{
    public class PrimitiveBuy : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public PrimitiveBuy()
        {
        }

        public PrimitiveBuy(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        ///     Releases the unmanaged resources used by the PrimitiveBuy and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        ///     true to release both managed and unmanaged resources; false to release only unmanaged
        ///     resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "primitivebuy";

        public override IEnumerable<string> Permissions =>
            new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // A failed name lookup hands back its own exception, and that exception is rethrown
            // unchanged.
            var (success, groupUUID, exception) =
                await Grid.Resolvers.GroupNameToUUID(_corrade, group.Name, millisecondsTimeout, _cancellationToken)
                    .ConfigureAwait(false);
            if (!success)
            {
                throw exception;
            }

            if (!args.GetAs(
                    nameof(Strings.item),
                    out string item))
            {
                throw new CommandException(Error.NoItemSpecified);
            }

            if (!args.GetAs(
                    nameof(Strings.range),
                    out float range))
            {
                range = _corrade.Self.Movement.Camera.Far;
            }

            var (target, primitive) = await Grid.Services.FindPrimitive(_corrade, item, range, millisecondsTimeout,
                _cancellationToken).ConfigureAwait(false);
            if (!target)
            {
                throw new CommandException(Error.PrimitiveNotFound);
            }

            // SaleType.Not means the primitive cannot be bought at all, whatever its price.
            if (primitive.Properties.SaleType.Equals(SaleType.Not))
            {
                throw new CommandException(Error.PrimitiveNotForSale);
            }

            // Free items skip the permission check. A price of 0 passes without "economy", but a
            // price of 10 needs it.
            if (!primitive.Properties.SalePrice.Equals(0) &&
                !group.Permissions.Contains("economy"))
            {
                throw new CommandException(Error.NoCorradePermissions);
            }

            // The balance is only fetched and compared on Second Life. On other grids the purchase
            // goes ahead without a funds check.
            if (Grid.Helpers.IsSecondLife(_corrade))
            {
                if (!await Grid.Services.UpdateBalance(_corrade, millisecondsTimeout, _cancellationToken)
                        .ConfigureAwait(false))
                {
                    throw new CommandException(Error.UnableToObtainMoneyBalance);
                }

                // With a price of 10 and a refreshed balance of 5, this fails with
                // InsufficientFunds before any request is sent.
                if (primitive.Properties.SalePrice > _corrade.Self.Balance)
                {
                    throw new CommandException(Error.InsufficientFunds);
                }
            }

            // An explicit folder argument wins. Otherwise the purchase lands in the inventory's
            // default folder for objects.
            if (!args.GetAs(_corrade,
                    nameof(Strings.folder),
                    millisecondsTimeout,
                    out InventoryFolder targetFolder,
                    out _))
            {
                var targetFolderUUID = _corrade.Inventory.FindFolderForType(AssetType.Object);
                // The UUID from FindFolderForType is used to take the folder from the local
                // inventory store.
                targetFolder = _corrade.Inventory.Store[targetFolderUUID] as InventoryFolder;
            }

            // Matching on region handle sends the buy request to the simulator that actually holds
            // the primitive.
            var Simulator =
                _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
            if (Simulator is null)
            {
                throw new CommandException(Error.RegionNotFound);
            }

            // The group UUID is the one resolved at the start. The sale type and price are passed
            // back as read from the primitive's properties.
            _corrade.Objects.BuyObject(Simulator, primitive.LocalID, primitive.Properties.SaleType,
                primitive.Properties.SalePrice, groupUUID, targetFolder.UUID);

            // The command produces no output. Reaching this point only means the buy request was
            // issued.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Tracks the current configuration object after any property change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
