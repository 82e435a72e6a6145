/*
 * Changes the inventory held inside an in-world primitive. ExecuteCommand finds the primitive by
 * item within range, reads action and entity, then dispatches to add, remove or take. Add resolves
 * entity through Grid.Inventory.GetInventoryBase and sends that item into the primitive. Remove
 * and take fetch the primitive's task inventory and match entity either as a UUID or by exact
 * name. They then send their request to the simulator whose handle matches the primitive's region.
 * Configuration changes replace the stored configuration until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects
{
    /// <summary>
    /// The "updateprimitiveinventory" command needs the interact permission.
    /// </summary>
    public class UpdatePrimitiveInventory : Command
    {
        private readonly CancellationToken _cancellationToken;

        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public UpdatePrimitiveInventory()
        {
        }

        public UpdatePrimitiveInventory(
            Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "updateprimitiveinventory";

        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout
        )
        {
            // An absent or unparsable range falls back to the camera's far distance.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;

            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);

            var task = Grid.Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
            (bool success, Primitive data)
                FindPrimitiveResult = await task;

            if (!FindPrimitiveResult.success)
                throw new CommandException(Error.PrimitiveNotFound);

            // The result is not checked. Any value other than exactly "add", "remove" or "take"
            // (case-sensitive) reaches the default case and throws UnknownAction.
            args.GetAs("action", out string action);

            // Entity is required before the action is examined. So a missing entity throws
            // UnknownEntity even when the action is also invalid.
            if (!args.GetAs("entity", out string entity))
                throw new CommandException(Error.UnknownEntity);

            // Each branch awaits its helper, so any CommandException from a helper propagates out
            // of ExecuteCommand.
            switch (action)
            {
                case "add":
                    await AddToPrimitiveInventory(FindPrimitiveResult.data, entity, millisecondsTimeout);
                    break;
                case "remove":
                    await RemoveFromPrimitiveInventory(FindPrimitiveResult.data, entity, millisecondsTimeout);
                    break;
                case "take":
                    await TakeFromPrimitiveInventory(args, FindPrimitiveResult.data, entity, millisecondsTimeout);
                    break;
                default:
                    throw new CommandException(Error.UnknownAction);
            }

            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is the configuration that raised PropertyChanged.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        private async Task TakeFromPrimitiveInventory(
            ScriptInput args, Primitive primitive, string entity, int millisecondsTimeout
        )
        {
            // The loop body runs once; it leaves through the break or a thrown exception.
            while (true)
            {
                // A UUID-form entity is matched against item UUIDs. Otherwise names are compared
                // ordinally, so "Box" does not match "box". A null task inventory throws
                // TaskInventoryCouldNotBeRetrieved.
                bool found = UUID.TryParse(entity, out var targetUUID);
                // A missing match, or a first match that is not an InventoryItem, throws
                // InventoryItemNotFound.
                var item = (found
                    ? (_corrade.Inventory.GetTaskInventory(
                          primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                      throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved))
                    .FirstOrDefault(taskScript =>
                        taskScript.UUID.Equals(targetUUID))
                    : (_corrade.Inventory.GetTaskInventory(
                          primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                      throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved))
                    .FirstOrDefault(taskScript =>
                        string.Equals(taskScript.Name, entity, StringComparison.Ordinal))) as InventoryItem ??
                           throw new CommandException(Error.InventoryItemNotFound);
                // The default destination is the folder for the item's asset type, e.g. a notecard
                // lands in the notecard folder.
                var invFolder = _corrade.Inventory.FindFolderForType(item.AssetType);
                // A folder argument that resolves to an InventoryFolder overrides the default;
                // otherwise the default stays.
                if (args.GetAs(_corrade, "folder",
                    millisecondsTimeout, out InventoryFolder path, out _))
                {
                    invFolder = path.UUID;
                }

                var Sim =
                    _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
                if (Sim is null || Sim.Equals(null))
                    throw new CommandException(Error.RegionNotFound);

                // Moves the matched item out of the primitive into invFolder, using the
                // primitive's local ID.
                _corrade.Inventory.MoveTaskInventory(primitive.LocalID, item.UUID, invFolder, Sim);
                break;
            }
        }

        private async Task RemoveFromPrimitiveInventory(
            Primitive primitive, string entity, int millisecondsTimeout
        )
        {
            while (true)
            {
                // Only a name needs a task-inventory lookup. A UUID-form entity is passed straight
                // to RemoveTaskInventory.
                if (!UUID.TryParse(entity, out var itemUUID))
                {
                    var item = (_corrade.Inventory.GetTaskInventory(
                                   primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                               throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved))
                        .FirstOrDefault(inventoryBase =>
                            string.Equals(inventoryBase.Name, entity, StringComparison.Ordinal));
                    // No item with exactly that name exists in the primitive.
                    if (item is null)
                        throw new CommandException(Error.InventoryItemNotFound);
                    itemUUID = item.UUID;
                }

                var Sim =
                    _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
                if (Sim is null || Sim.Equals(null))
                    throw new CommandException(Error.RegionNotFound);

                // The removal is addressed by local ID to the primitive's region simulator.
                _corrade.Inventory.RemoveTaskInventory(primitive.LocalID, itemUUID, Sim);
                break;
            }
        }

        private async Task AddToPrimitiveInventory(Primitive primitive, string entity, int millisecondsTimeout)
        {
            while (true)
            {
                // The entity string is resolved to an inventory entry, bounded by the timeout and
                // cancellation token.
                var task = Grid.Inventory.GetInventoryBase(
                    _corrade, entity, millisecondsTimeout, _cancellationToken);

                InventoryBase invBase = await task;

                // A null result or a folder both fail this pattern and throw UnknownInventoryType.
                if (invBase is not InventoryItem item)
                    throw new CommandException(Error.UnknownInventoryType);

                // Unlike remove and take, no simulator is looked up here; only the primitive's
                // local ID and the item are passed.
                _corrade.Inventory.UpdateTaskInventory(primitive.LocalID, item);
                break;
            }
        }
    }
}
