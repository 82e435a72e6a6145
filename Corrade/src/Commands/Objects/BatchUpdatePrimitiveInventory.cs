/*
 * Runs a command that finds a primitive from the "item" and "range" arguments, then adds, removes
 * or takes a comma-separated batch of inventory entries given in "entity", streaming back each
 * handled entry. ExecuteCommand checks the arguments, locates the primitive and hands it to one of
 * three async iterators, relaying their output unchanged. Each iterator walks the CSV entries in
 * order, skips any entry it cannot resolve, issues the inventory call, and yields the entry text
 * only the first time it is seen. The configuration reference is kept current through a
 * PropertyChanged subscription made in the constructor and dropped in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects;

/// <summary>
///   Implements the batchupdateprimitiveinventory command.
/// </summary>
public class BatchUpdatePrimitiveInventory : Command
{
    /// <summary>
    ///   Cancellation tokens.
    /// </summary>
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    ///   The bot instance.
    /// </summary>
    private readonly Corrade _corrade;

    /// <summary>
    ///   Logging facilities.
    /// </summary>
    private readonly Log _log;

    /// <summary>
    ///   Corrade client configuration.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public BatchUpdatePrimitiveInventory()
    {
    }

    /// <summary>
    /// Stores the shared bot, configuration, log and token for the batch helpers, and subscribes to
    /// configuration changes so later executions see the newest configuration object.
    /// </summary>
    public BatchUpdatePrimitiveInventory(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "batchupdateprimitiveinventory";

    public override IEnumerable<string> Permissions => new[] { "interact" };

    /// <summary>
    /// Unsubscribes from configuration changes before base disposal, so the configuration no longer
    /// keeps this command reachable through its event.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Any property change replaces the stored configuration with the sender object, whichever
    /// property changed.
    /// </summary>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    /// <summary>
    /// Defaults the search range to the camera's far distance, requires "item" and "entity", and
    /// selects the batch operation from "action". A missing action leaves it null, which falls
    /// through to UnknownAction.
    /// </summary>
    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // Parse the range.
        if (!args.GetAs("range", out float range))
            range = _corrade.Self.Movement.Camera.Far;

        // Get the primitive.
        if (!args.GetAs("item", out string item))
            throw new CommandException(Error.NoItemSpecified);
        // The primitive is located before the action is checked, so an unfound primitive is
        // reported even when the action is also invalid.
        var (success, primitive) = await _corrade.FindPrimitive(item, range, millisecondsTimeout, _cancellationToken);
        if (!success)
            throw new CommandException(Error.PrimitiveNotFound);

        args.GetAs("action", out string action);
        if (!args.GetAs("entity", out string entity))
            throw new CommandException(Error.UnknownEntity);

        // Results stream back as each batch helper yields them rather than being collected first.
        // The command token is applied to each helper's enumeration.
        switch (action)
        {
            case "add":
                await foreach (var result in BatchAddToPrimitiveInventory(primitive, entity,
                                   millisecondsTimeout).WithCancellation(_cancellationToken))
                    yield return result;
                break;
            case "remove":
                await foreach (var result in BatchRemoveFromPrimitiveInventory(primitive, entity,
                                   millisecondsTimeout).WithCancellation(_cancellationToken))
                    yield return result;
                break;
            case "take":
                await foreach (var result in BatchTakeFromPrimitiveInventory(args, primitive, entity,
                                   millisecondsTimeout).WithCancellation(_cancellationToken))
                    yield return result;
                break;
            default:
                throw new CommandException(Error.UnknownAction);
        }
    }

    /// <summary>
    ///   Batch-takes items from a primitive inventory.
    /// </summary>
    /// <param name="primitive">the primitive to take the items from</param>
    /// <param name="entity">the comma-separated list of items to take</param>
    /// <param name="millisecondsTimeout"></param>
    /// <returns>the list of items taken</returns>
    private async IAsyncEnumerable<string> BatchTakeFromPrimitiveInventory(ScriptInput args, Primitive primitive,
        string entity, int millisecondsTimeout)
    {
        // The simulator holding the primitive is required because MoveTaskInventory is addressed
        // to it by the primitive's local ID.
        var simulator = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
        if (simulator == null || simulator.Equals(null))
            throw new CommandException(Error.RegionNotFound);
        var hashSet = new HashSet<string>();
        // The task inventory is fetched once and reused for every entry, so entries are matched
        // against that one listing.
        var taskInventory = _corrade.Inventory
            .GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                            throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);
        var destinationUUID = UUID.Zero;
        // An optional "folder" argument sets one destination for every entry. UUID.Zero means no
        // folder was given.
        if (args.GetAs(_corrade, "folder", millisecondsTimeout, out InventoryFolder destinationFolder, out _))
            destinationUUID = destinationFolder.UUID;
        foreach (var item in new CSV(entity))
        {
            // Resetting to the shared destination for each entry lets each entry without a folder
            // pick its own default. For example, a texture and a script taken together can land in
            // different folders.
            var itemDestinationUUID = destinationUUID;
            // An entry that parses as a UUID is matched by item UUID. Any other entry is matched
            // by exact, case-sensitive name, and only the first item with that name is moved.
            if (UUID.TryParse(item, out var targetUUID))
            {
                if (taskInventory.FirstOrDefault(taskScript => taskScript.UUID == targetUUID) is not InventoryItem inventoryItem)
                    continue;
                if (itemDestinationUUID == UUID.Zero)
                    itemDestinationUUID = _corrade.Inventory.FindFolderForType(inventoryItem.AssetType);
                _corrade.Inventory.MoveTaskInventory(primitive.LocalID, targetUUID, itemDestinationUUID, simulator);
            }
            else
            {
                if (taskInventory.FirstOrDefault(taskScript => string.Equals(taskScript.Name, item, StringComparison.Ordinal)) is not
                    InventoryItem inventoryItem)
                    continue;
                if (itemDestinationUUID == UUID.Zero)
                    itemDestinationUUID = _corrade.Inventory.FindFolderForType(inventoryItem.AssetType);
                _corrade.Inventory.MoveTaskInventory(primitive.LocalID, inventoryItem.UUID, itemDestinationUUID, simulator);
            }

            // Duplicates are still moved each time they appear, but each entry text is reported
            // only once, exactly as the caller wrote it.
            if (hashSet.Contains(item)) continue;
            yield return item;
            hashSet.Add(item);
        }
    }

    /// <summary>
    ///   Batch-removes an inventory from a primitive inventory.
    /// </summary>
    /// <param name="primitive">the primitive to operate on</param>
    /// <param name="entity">the comma-separated list of items to remove</param>
    /// <param name="millisecondsTimeout"></param>
    /// <returns>the list of items removed</returns>
    private async IAsyncEnumerable<string> BatchRemoveFromPrimitiveInventory(Primitive primitive,
        string entity, int millisecondsTimeout)
    {
        var simulator = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
        if (simulator == null || simulator.Equals(null))
            throw new CommandException(Error.RegionNotFound);
        var hashSet = new HashSet<string>();
        var taskInventory = _corrade.Inventory
            .GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                            throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);
        // Each entry is first turned into a UUID. Names resolve to the first exact ordinal match,
        // which may be any inventory entry, not only an item.
        foreach (var item in new CSV(entity))
        {
            if (!UUID.TryParse(item, out var itemUUID))
            {
                if (taskInventory.FirstOrDefault(inventoryBase => string.Equals(inventoryBase.Name, item,
                        StringComparison.Ordinal)) is not InventoryBase inventoryItem)
                    continue;
                itemUUID = inventoryItem.UUID;
            }

            // For entries given as UUIDs, this is the only check that the UUID is present in the
            // task inventory. Entries resolved by name always pass it.
            if (!taskInventory.Any(inventoryBase => inventoryBase.UUID == itemUUID))
                continue;
            _corrade.Inventory.RemoveTaskInventory(primitive.LocalID, itemUUID, simulator);
            // As with take, a repeated entry is removed again, but it is yielded only once.
            if (hashSet.Contains(item)) continue;
            yield return item;
            hashSet.Add(item);
        }
    }

    /// <summary>
    ///   Batch-adds an inventory into a primitive inventory.
    /// </summary>
    /// <param name="primitive">the primitive to add to</param>
    /// <param name="entity">the comma-separated list of items to add</param>
    /// <param name="millisecondsTimeout"></param>
    /// <returns>the list of items added</returns>
    private async IAsyncEnumerable<string> BatchAddToPrimitiveInventory(Primitive primitive,
        string entity,
        int millisecondsTimeout)
    {
        // Add does not read the task inventory or look up a simulator. Each entry is resolved on
        // its own, with the command's cancellation token.
        var hashSet = new HashSet<string>();
        foreach (var item in new CSV(entity))
        {
            // Entries that do not resolve to an InventoryItem, such as folders or unknown names,
            // are skipped silently and left out of the results.
            if (await Grid.Inventory.GetInventoryBase(_corrade, item, millisecondsTimeout,
                    _cancellationToken) is not InventoryItem inventoryItem)
                continue;
            // Adding is sent by the primitive's local ID alone, with no simulator argument as
            // remove and take use.
            _corrade.Inventory.UpdateTaskInventory(primitive.LocalID, inventoryItem);
            if (hashSet.Contains(item)) continue;
            yield return item;
            hashSet.Add(item);
        }
    }
}
