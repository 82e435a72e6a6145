/*
 * Carries out a forced attach request by finding the folder named in the rule's option below the
 * #RLV folder, which is looked up from the inventory root, and putting on each item directly
 * inside it. Manifest walks from the root to #RLV, then to the requested subfolder, fetches its
 * contents and resolves links. It sends wearables to Wear and objects or attachments to Attach.
 * After each item is handled it raises one "outfit" notification for it, in the order the folder
 * listing returns items. The configuration reference stays current through the PropertyChanged
 * subscription made in the constructor and removed in Dispose.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Structures;
using CorradeConfiguration;
using Newtonsoft.Json;
using OpenMetaverse;
using OpenMetaverse.Types;
using Strings = Corrade.Properties.Strings;
using Corrade.Logging;

namespace Corrade.RLV.Inventory
{
    public class Attach : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the object that
        /// raised the change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// Leaves every field at its default, including a null configuration, which is why Dispose
        /// checks for null before unsubscribing.
        /// </summary>
        public Attach()
        {
        }

        public Attach(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // While subscribed, the configuration object holds a reference to this behaviour until
            // Dispose removes the handler.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "attach";

        public override BehaviourCategory Category => BehaviourCategory.Inventory;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // Only the "force" form acts, and it needs a folder path in the option. For example,
            // param "force" with option "outfits/red" goes on, while any other param or an empty
            // option returns without touching inventory.
            if (!rule.Param.Equals("force") || string.IsNullOrEmpty(rule.Option)) return;

            // The #RLV name is matched with ordinal, case-sensitive comparison, while the path
            // below it uses OrdinalIgnoreCase, so "Outfits/Red" and "outfits/red" reach the same
            // folder.
            var RLVFolder = Grid.Inventory.FindInventory(_corrade, @"#RLV", '/', null, Constants.Corrade.servicesTimeout,
                _corrade.Inventory.Store.RootFolder, StringComparison.Ordinal);
            if (RLVFolder is not InventoryFolder folder) return;

            var RLVItem = Grid.Inventory.FindInventory(_corrade, rule.Option, '/', null, Constants.Corrade.servicesTimeout, folder,
                StringComparison.OrdinalIgnoreCase);
            // An option that resolves to an item rather than a folder, or to nothing, ends the
            // request here.
            if (RLVItem is not InventoryFolder RLVfolder) return;

            // Asks for items but not subfolders, sorted by date, so only items directly inside the
            // chosen folder are handled; a null listing ends the request.
            var inventoryBaseItems = _corrade.Inventory.FolderContents(RLVfolder.UUID, RLVfolder.OwnerID, false, true,
                InventorySortOrder.ByDate, Constants.Corrade.servicesTimeout);
            if (inventoryBaseItems == null) return;

            foreach (var inventoryBase in inventoryBaseItems)
            {
                switch (inventoryBase)
                {
                    case InventoryItem item:
                        // Links are swapped for the item they point to, so the type checks below
                        // see the real wearable or object. A link that cannot be resolved is
                        // logged with its UUID and skipped without stopping the loop.
                        if (!Grid.Inventory.ResolveItemLink(item, _corrade, Constants.Corrade.servicesTimeout, out var resolvedItem))
                        {
                            _log.Warn(new LogMessage(Strings.Unable_to_resolve_item_link), item.UUID.ToString());
                            continue;
                        }

                        item = resolvedItem;

                        switch (item)
                        {
                            // Item types that are neither wearables nor objects or attachments
                            // match no case and are passed over silently.
                            case InventoryWearable wearable:
                                await Grid.Inventory.Wear(_corrade, wearable, true, Constants.Corrade.servicesTimeout, _cancellationToken);
                                await _corrade.NotificationAssemblies.Execute(
                                    "outfit", new object[]
                                    {
                                        new OutfitEventArgs
                                        {
                                            Action = "wear",
                                            Name = wearable.Name,
                                            Description = wearable.Description,
                                            Item = wearable.UUID,
                                            Asset = wearable.AssetUUID,
                                            Entity = wearable.AssetType,
                                            Creator = wearable.CreatorID,
                                            Permissions = wearable.Permissions,
                                            Inventory = wearable.InventoryType,
                                            Replace = true,
                                            Slot = wearable.WearableType.ToString()
                                        }
                                    });
                                break;
                            case InventoryObject or InventoryAttachment:
                                // Objects are attached at AttachmentPoint.Default. The point
                                // actually used is read back afterwards from the attachment list,
                                // so the event's Slot names a real point.
                                await Grid.Inventory.Attach(_corrade, item, AttachmentPoint.Default, true, Constants.Corrade.servicesTimeout,
                                    _cancellationToken);
                                var attachments =
                                    Grid.Inventory.GetAttachments(_corrade, Constants.Corrade.servicesTimeout);
                                // Stays at the enum's zero value when the item is not found in the
                                // attachment list, and Slot then carries that value's name.
                                var attachmentPoint = new AttachmentPoint();
                                foreach (var (primitive, inventoryItem, point) in attachments)
                                {
                                    // Compares inventory UUIDs; the first match is taken and the
                                    // scan stops.
                                    if (!inventoryItem.UUID.Equals(item.UUID))
                                        continue;
                                    attachmentPoint = point;
                                    break;
                                }

                                await _corrade.NotificationAssemblies.Execute(
                                    "outfit", new object[]
                                    {
                                        new OutfitEventArgs
                                        {
                                            Action = "attach",
                                            Name = item.Name,
                                            Description = item.Description,
                                            Item = item.UUID,
                                            Asset = item.AssetUUID,
                                            Entity = item.AssetType,
                                            Creator = item.CreatorID,
                                            Permissions = item.Permissions,
                                            Inventory = item.InventoryType,
                                            Replace = true,
                                            Slot = attachmentPoint.ToString()
                                        }
                                    });
                                break;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Detaches the handler so the configuration no longer keeps this behaviour alive.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Takes whichever configuration raised the event, whichever property changed.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
