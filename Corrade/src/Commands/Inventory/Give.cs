/*
 * The "give" command resolves an inventory item or folder from the script input and can rewrite
 * its permissions, or those of every item inside a folder. Each rewrite waits for the server's
 * confirmation. It then offers the item or folder to an avatar, or copies a single item into a
 * primitive's task inventory. The parent folder is worked out before anything changes, and at the
 * end its store node is flagged for update. The configuration field is replaced whenever the
 * configuration raises PropertyChanged.
 */
#region DIRECTIVES

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using Group = CorradeConfiguration.Group;
using Services = Corrade.Grid.Services;

#endregion

namespace Corrade.Commands.Inventory
{
    public class Give : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;

        /// <summary>
        /// Not readonly, because Configuration_PropertyChanged swaps in the sender each time a
        /// property changes.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        private Logging.Log _log;

        public Give()
        {
        }

        public Give(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this handler, so the configuration does not keep a finished command
            // alive.
            _configuration.PropertyChanged +=
                Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor never sets the configuration, so this null check keeps
            // Dispose from throwing in that case.
            if (_configuration is not null)
                _configuration.PropertyChanged -=
                    Configuration_PropertyChanged;

            base.Dispose(disposing);
        }

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }

        public override string Name => "give";

        public override IEnumerable<string> Permissions => ["inventory"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Get the item specified.
            if (!args.GetAs(_corrade, "item", millisecondsTimeout, out InventoryBase? item, out _))
                throw new CommandException(Error.InventoryItemNotFound);

            // Get the last known parent if it exists.
            UUID parent = UUID.Zero;
            // Only the inventory root and library folders are expected to have a zero parent. For
            // those the node to refresh is the folder itself. Any other item with a zero parent
            // leaves parent as UUID.Zero.
            if (item.ParentUUID.Equals(UUID.Zero))
            {
                if (item.UUID.Equals(_corrade.Inventory.Store.RootFolder.UUID))
                    parent = _corrade.Inventory.Store.RootFolder.UUID;
                else if (item.UUID.Equals(_corrade.Inventory.Store.LibraryFolder.UUID))
                    parent = _corrade.Inventory.Store.LibraryFolder.UUID;
            }
            else
            {
                parent = item.ParentUUID;
            }

            // NoPermissions is the "not given" value, and in that case every permission update
            // below is skipped.
            Permissions permissions = OpenMetaverse.Permissions.NoPermissions;
            args.GetAs("permissions",
                out permissions);

            // Check if the item is an inventory item and if it is, then "Give" it.
            if (item is InventoryItem it)
            {
                // If permissions are specified, update the item.
                if (permissions != OpenMetaverse.Permissions.NoPermissions)
                {
                    // The new permissions are set on the local object before the request is sent,
                    // so the object already holds them even if the update then fails or times out.
                    it.Permissions = permissions;
                    // The callback completes the source with the server's success flag. If the
                    // delay finishes first, or is cancelled through the token, WhenAny returns the
                    // delay task and the command throws. A false flag also throws.
                    TaskCompletionSource<bool> itemUpdatedSuccess = new();
                    _corrade.Inventory.RequestUpdateItem(it, state => itemUpdatedSuccess.TrySetResult(state));
                    if (await Task.WhenAny(itemUpdatedSuccess.Task,
                            Task.Delay(millisecondsTimeout, _cancellationToken)) != itemUpdatedSuccess.Task ||
                        !itemUpdatedSuccess.Task.Result)
                        throw new CommandException(Error.CouldNotUpdateInventoryItem);
                }

                // Check whether owner has permissions to give object.
                if (!it.Permissions.OwnerMask.HasFlag(PermissionMask.Transfer))
                    throw new CommandException(Error.NoPermissionsForItem);
            }

            // Otherwise, check if the item is a folder, and if it is, then iterate over its contents recursively,
            // and offer everything to the specified agent.
            else if (item is InventoryFolder fo)
            {
                // The recursive listing holds both subfolders and items, so folders count toward
                // the limit below.
                List<InventoryBase> items =
                    Grid.Inventory.GetInventoryRecursive(_corrade, fo.UUID, millisecondsTimeout).ToList();
                // On Second Life, a folder tree of 43 or more entries is rejected before any
                // permissions are changed.
                if (Grid.Helpers.IsSecondLife(_corrade) && items.Count > 42)
                    throw new CommandException(Error.TransferWouldExceedMaximumCount);
                // Items are updated one at a time, each awaiting confirmation. If a later item
                // fails, the earlier ones keep their new permissions.
                foreach (InventoryItem invItem in items.OfType<InventoryItem>())
                {
                    // If permissions are specified, update the item.
                    if (permissions != OpenMetaverse.Permissions.NoPermissions)
                    {
                        invItem.Permissions = permissions;
                        TaskCompletionSource<bool> itemUpdatedSuccess = new();
                        _corrade.Inventory.RequestUpdateItem(invItem,
                            state => itemUpdatedSuccess.TrySetResult(state));
                        if (await Task.WhenAny(itemUpdatedSuccess.Task,
                                Task.Delay(millisecondsTimeout, _cancellationToken)) != itemUpdatedSuccess.Task ||
                            !itemUpdatedSuccess.Task.Result)
                            throw new CommandException(Error.CouldNotUpdateInventoryItem);
                    }

                    // Check whether owner has permissions to give object.
                    if (invItem is InventoryItem && !invItem.Permissions.OwnerMask.HasFlag(PermissionMask.Transfer))
                        throw new CommandException(Error.NoPermissionsForItem);
                }
            }

            // Get the entity.
            args.GetAs("entity", out string entity);

            UUID id;
            switch (entity)
            {
                case "avatar":
                    // The agent is resolved only after all permission updates have finished. A
                    // failure here comes after those changes have already been made.
                    id = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
                    // Finally offer the item or folder.
                    switch (item)
                    {
                        case InventoryItem inventoryItem:
                            // A single item is offered along with its name and asset type. Folders
                            // go through GiveFolder, which carries no asset type.
                            _corrade.Inventory.GiveItem(inventoryItem.UUID, inventoryItem.Name, inventoryItem.AssetType,
                                id,
                                true);
                            break;
                        case InventoryFolder inventoryFolder:
                            _corrade.Inventory.GiveFolder(inventoryFolder.UUID, inventoryFolder.Name, id, true);
                            break;
                    }

                    break;
                // Task inventory only takes single items, so folders are rejected before the
                // target is looked up.
                case "object":
                    // Check if the item is a folder.
                    if (item is InventoryFolder)
                        throw new CommandException(Error.InvalidItemType);
                    // Check if the range is specified.
                    if (!args.GetAs("range", out float range))
                        range = _corrade.Self.Movement.Camera.Far;
                    // Check if the target is specified.
                    if (!args.GetAs("target", out string target))
                        throw new CommandException(Error.NoTargetSpecified);
                    (bool found, Primitive primitive) =
                        await Services.FindPrimitive(_corrade, target, range, millisecondsTimeout, _cancellationToken);
                    // The search uses the given range or, if none is given, the camera's far
                    // distance. For example, with no range set and a far distance of 64, only
                    // primitives within 64 are searched.
                    if (!found)
                        throw new CommandException(Error.PrimitiveNotFound);
                    // Now update the contents.
                    _corrade.Inventory.UpdateTaskInventory(primitive.LocalID, item as InventoryItem);
                    break;
                // Any permission updates made earlier stay in place when the entity is unknown.
                default:
                    throw new CommandException(Error.UnknownEntity);
            }

            // Finally request a parent update.
            InventoryNode? node = _corrade.Inventory.Store.GetNodeFor(parent);
            if (node is not null)
                node.NeedsUpdate = true;

            // The command yields no output, so its only effects are the give or task-inventory
            // update and the parent refresh.
            yield break;
        }
    }
}
