/*
 * Handles inventory offers by blocking until each one is answered, then filing or discarding the
 * offered object. Each offer is wrapped in an InventoryOffer carrying a reset event, kept in a
 * local bag and in the tracked assemblies, and announced through the "inventory" notification. The
 * handler then waits until cancellation or until that event is set. Once released, it stops
 * tracking the offer and, unless cancelled, acts on e.Accept. Accepted objects are moved to the
 * requested folder, or their default folder is marked for refresh. Declined folders or items from
 * an inventory-offer dialog are deleted, through AIS when it is available.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Properties;
using Strings = Corrade.Properties.Strings;
using Corrade.Tracking;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Events;

public class InventoryObjectOffered : Event
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;

    // Keep track of inventory offers as they come in.
    private readonly ConcurrentBag<InventoryOffer> _inventoryEvents = [];
    private CorradeConfiguration.CorradeConfiguration? _configuration;

    public InventoryObjectOffered(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        _configuration = configuration;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        _corrade.Inventory.InventoryObjectOffered += OnInventoryObjectOffered;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        _corrade.Inventory.InventoryObjectOffered -= OnInventoryObjectOffered;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration?)sender;
    }

    /// <summary>
    /// This handler is synchronous, so the event raiser's thread stays blocked from the
    /// notification through the whole wait and any removal below.
    /// </summary>
    private void OnInventoryObjectOffered(object? sender, InventoryObjectOfferedEventArgs e)
    {
        try
        {
            // Nothing in this method sets this event; the wait below ends only when it is set
            // through the tracked InventoryOffer or when cancellation is requested.
            var received = new ManualResetEvent(false);
            var inventoryOffer = new InventoryOffer
            {
                Args = e,
                SessionID = e.Offer.IMSessionID,
                ProcessedEvent = received
            };
            _inventoryEvents.Add(inventoryOffer);
            // Tracking is keyed by SessionID, which is the key used to remove the offer after the
            // wait.
            _corrade.TrackedAssemblies.Add(inventoryOffer);
            // Wait(_cancellationToken) throws OperationCanceledException on cancellation, which is
            // caught at the bottom, so a cancelled offer is neither waited on nor removed from
            // tracking.
            _corrade.NotificationAssemblies.Execute(
                "inventory", e).Wait(_cancellationToken);
            // Waits with no time limit; only cancellation or an answer lets it go on, and if
            // cancellation wins, the offer is left unprocessed after tracking is cleared.
            WaitHandle.WaitAny([_cancellationToken.WaitHandle, received]);
            // Failures to remove the offer from tracking are ignored, so the answer is still
            // applied.
            try
            {
                _corrade.TrackedAssemblies.Remove<InventoryOffer>(inventoryOffer.SessionID!);
            }
            catch
            {
                // no-op.
            }

            // After cancellation the offer is neither filed nor deleted.
            if (_cancellationToken.IsCancellationRequested)
                return;

            // e.Accept is read only after the wait, so it holds whatever value the shared args
            // carry once the offer is answered.
            switch (e.Accept)
            {
                case true:
                    // Find the default folder for the asset type.
                    var folderId = _corrade.Inventory.FindFolderForType(e.AssetType);
                    // Get the inventory node for the default folder.
                    var listedFolder = _corrade.Inventory.Store.GetNodeFor(folderId);
                    // A nonzero FolderID means a target folder was given. If the store has no node
                    // for it, the accepted object is left where it is.
                    if (e.FolderID != UUID.Zero)
                    {
                        // Get the node for the specified folder, since the item should be placed in this folder.
                        if (_corrade.Inventory.Store.GetNodeFor(e.FolderID) is { } folder)
                        {
                            // The item moves only when the target folder is not the type's default
                            // folder. Both folders are flagged for refresh either way, so each is
                            // re-fetched.
                            if (folder.Data is InventoryFolder specifiedFolder && specifiedFolder.UUID != folderId)
                                _corrade.Inventory.Move(_corrade.Inventory.Store[e.ObjectID], specifiedFolder);
                            // Fetch the contents of the default folder.
                            if (listedFolder is not null)
                                listedFolder.NeedsUpdate = true;
                            // Fetch the contents of the specified folder.											
                            folder.NeedsUpdate = true;
                        }
                    }
                    else
                    {
                        // Without a target folder, the default folder must be known and present in
                        // the store; otherwise the offer ends with an error log and nothing is
                        // refreshed.
                        if (folderId == UUID.Zero)
                        {
                            // Bail. We don't know what to do with this item.
                            _log.Error(new LogMessage(Strings.Could_not_find_default_folder, e.AssetType));
                            return;
                        }

                        if (listedFolder is null)
                        {
                            // Bail. We don't know what to do with this item.
                            _log.Error(new LogMessage(Strings.Default_folder_not_in_inventory_store));
                            return;
                        }

                        // Fetch the folder contents.
                        listedFolder.NeedsUpdate = true;
                    }

                    break;
                default:
                    // remove any inventory items that we have targeted.
                    if (e.Offer.Dialog == InstantMessageDialog.InventoryOffered)
                        try
                        {
                            // The target folder's contents are fetched first, waiting up to
                            // servicesTimeout, so that the store can hold the offered object
                            // before it is looked up.
                            _corrade.Inventory.FolderContents(e.FolderID, _corrade.Self.AgentID,
                                true, true, InventorySortOrder.ByDate, Constants.Corrade.servicesTimeout);
                            // Any failure in this block, including this lookup or a failed removal
                            // request, lands in the catch below and is logged as a warning with
                            // the object ID.
                            var item = _corrade.Inventory.Store[e.ObjectID];
                            if (item is InventoryFolder inventoryFolder)
                            {
                                if (!_corrade.AisClient.IsAvailable)
                                {
                                    _corrade.Inventory.RemoveFolder(inventoryFolder.UUID);
                                    // This break leaves the switch, ending the handler once the
                                    // folder removal is requested.
                                    break;
                                }

                                // The local store node is removed only after AIS reports success.
                                // Wait blocks until the request finishes or cancellation throws.
                                _corrade.AisClient.RemoveCategory(inventoryFolder.UUID, (success, _) =>
                                {
                                    if (success)
                                        _corrade.Inventory.Store.RemoveNodeFor(inventoryFolder);
                                }).Wait(_cancellationToken);

                                break;
                            }

                            if (item is InventoryItem inventoryItem)
                            {
                                if (!_corrade.AisClient.IsAvailable)
                                {
                                    _corrade.Inventory.RemoveItem(inventoryItem.UUID);
                                    break;
                                }

                                // This mirrors the folder case for a single item. An object that
                                // is neither a folder nor an item is left unchanged.
                                _corrade.AisClient.RemoveItem(inventoryItem.UUID, (success, _) =>
                                {
                                    if (success)
                                        _corrade.Inventory.Store.RemoveNodeFor(inventoryItem);
                                }).Wait(_cancellationToken);
                            }
                        }
                        catch
                        {
                            _log.Warn(new LogMessage(Strings.Unable_to_remove_inventory_item,
                                e.ObjectID));
                        }

                    break;
            }
        }
        catch (OperationCanceledException)
        {
            /* We were cancelled; do nothing. */
        }
        catch (ObjectDisposedException)
        {
            /* We were disposed; do nothing. */
        }
    }
}
