/*
 * Replaces the bot's current outfit with the wearable items of a chosen inventory folder, adjusted
 * by optional "exclude" and "include" lists of item references. ExecuteCommand builds the new item
 * set and then walks the current outfit folder links. For each link it either keeps a body part
 * that has no replacement or schedules the link for removal and sends an "unwear" or "detach"
 * notification. The scheduled links are deleted through the AIS client, links for the new set are
 * added, ReplaceOutfit is called, and "wear" or "attach" notifications follow. Exclude or include
 * entries that do not resolve to a wearable item are yielded back as the command's output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;
using Strings = Corrade.Properties.Strings;
using OpenMetaverse.Types;

namespace Corrade.Commands.Appearance
{
    public class ChangeAppearance : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// This constructor leaves every field unset, so _configuration stays null here.
        /// </summary>
        public ChangeAppearance()
        {
        }

        public ChangeAppearance(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Keeps _configuration pointing at the latest configuration object; Dispose removes
            // this subscription.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Guards the instance built by the parameterless constructor, which never subscribed
            // and has no configuration.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "changeappearance";

        public override IEnumerable<string> Permissions => new[]
        {
            "grooming"
        };

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Get folders to use in outfit and compile a list of both exclusions and
            // alternatives.
            if (!args.GetAs(_corrade, "folder", millisecondsTimeout, out InventoryFolder inventoryFolder,
                    out _))
                throw new CommandException(Error.FolderNotFound);

            // Verification is on unless "verify" is given and parses to false. For example, an
            // absent key gives !false, which is true; "verify=false" gives !true || false, which
            // is false.
            var verify = !args.GetAs("verify", out bool outfitVerify) || outfitVerify;

            var outfitExclusions = new Dictionary<UUID, InventoryItem>();
            if (args.GetAs("exclude", out CSV csvExclusions))
                foreach (var exclusion in csvExclusions)
                {
                    // Resolve inventory item, checking that the actual inventory item is an avatar
                    // wearable.
                    if (!(await Grid.Inventory.GetInventoryBase(_corrade, exclusion, millisecondsTimeout,
                            _cancellationToken) is InventoryItem outfitExclusion) ||
                        !Grid.Inventory.CanBeWorn(outfitExclusion))
                    {
                        // An entry that is not a wearable item is returned to the caller and
                        // skipped, and the remaining exclusions are still processed.
                        yield return exclusion;
                        continue;
                    }

                    // Due to lack of alternate mechanisms to do this another way,
                    // the inventory item is stashed for later comparisons
                    // while also being excluded from the resulting
                    // prospective outfit.
                    outfitExclusions.Add(outfitExclusion.UUID, outfitExclusion);
                }

            var outfitInclusions = new Dictionary<UUID, InventoryItem>();
            if (args.GetAs("include", out CSV csvInclusions))
                foreach (var inclusion in csvInclusions)
                {
                    // Resolve inventory item, checking that the actual inventory item is an avatar
                    // wearable.
                    if (!(await Grid.Inventory.GetInventoryBase(_corrade, inclusion, millisecondsTimeout,
                            _cancellationToken) is InventoryItem outfitInclusion) ||
                        !Grid.Inventory.CanBeWorn(outfitInclusion))
                    {
                        // Same handling as for exclusions: unresolvable or non-wearable entries
                        // are echoed back, and the rest continue.
                        yield return inclusion;
                        continue;
                    }

                    outfitInclusions.Add(outfitInclusion.UUID, outfitInclusion);
                }

            // Built in two passes keyed by item UUID. The first pass adds folder items minus
            // exclusions. The second adds inclusions not already present, so exclusions are not
            // applied to included items. For example, an item listed under both exclude and
            // include still ends up in the outfit.
            var equipableItems = new Dictionary<UUID, InventoryItem>();
            // Add inventory items from the desired folder, excluding
            // those specified as exclusions.
            foreach (var inventoryItem in GetEquippableInventoryItems(_corrade,
                         inventoryFolder, millisecondsTimeout)
                         .Where(inventoryItem =>
                             !outfitExclusions.ContainsKey(inventoryItem.UUID)))
                equipableItems.Add(inventoryItem.UUID, inventoryItem);
            // Then add in the alternate items.
            foreach (var (key, value) in outfitInclusions.Where(item => !equipableItems.ContainsKey(item.Key)))
                equipableItems.Add(key, value);

            // The list of equipable items.
            var equippableItems = equipableItems.Values.ToList();

            // There is nothing to do.
            if (equippableItems.Count == 0)
                throw new CommandException(Error.NoEquipableItems);

            // Create a set of distinct body part wearable types that are present in the inventory.
            var distinctWearableTypes =
                new HashSet<WearableType>(
                    equippableItems.Where(item => item.AssetType == AssetType.Bodypart)
                        .Select(k => ((InventoryWearable)k).WearableType).Distinct());

            // Resolve the items previously being worn.
            var currentlyEquippedItems = _corrade.Appearance.GetAttachmentsByItemId();

            // A list of scheduled removals.
            var scheduledRemovals = new HashSet<UUID>();
            var scheduledAdditions = new HashSet<UUID>();

            // Iterate over the contents of the current outfit folder links and remove everything except
            // for parts where alternative versions are present.
            foreach (var i in Grid.Inventory.GetCurrentOutfitFolderLinks(_corrade, millisecondsTimeout))
            {
                // A link that cannot be resolved is logged and left alone: it is neither removed
                // nor announced.
                if (!Grid.Inventory.ResolveItemLink(i, _corrade, millisecondsTimeout, out var itemLink))
                {
                    _log.Warn(new LogMessage(Strings.Unable_to_resolve_item_link, i.UUID));
                    continue;
                }

                // Keep body parts for which the new outfit provides no replacement.
                if (Grid.Inventory.IsBodyPart(i, _corrade, millisecondsTimeout) &&
                    !distinctWearableTypes.Contains(((InventoryWearable)itemLink).WearableType))
                {
                    // The existing body part joins the new outfit list, so it is re-linked and
                    // passed to ReplaceOutfit later. For example, if the folder supplies a shape
                    // but no skin, the worn skin stays.
                    equippableItems.Add(itemLink);
                    continue;
                }

                // If verify is set to false, leave items in place that are already
                // part of the prospective outfit.
                if (!verify && equippableItems.Contains(itemLink))
                    continue;

                // Schedule the removal.
                if (!scheduledRemovals.Contains(i.UUID))
                {
                    // Removal is keyed by the link's own UUID, which is what RemoveItem receives
                    // below, not the UUID of the item it points to.
                    scheduledAdditions.Add(itemLink.UUID);
                    scheduledRemovals.Add(i.UUID);
                }

                // The slot is the wearable type name for clothing and body parts. For objects it
                // is the attachment point taken from the attachment map read before any change.
                var slot = string.Empty;
                switch (itemLink)
                {
                    case InventoryWearable:
                        slot = ((InventoryWearable)itemLink).WearableType.ToString();
                        break;
                    case InventoryObject or InventoryAttachment:
                    {
                        // An object that is not currently attached gets no notification, but it
                        // has already been scheduled for removal above.
                        if (!currentlyEquippedItems.TryGetValue(itemLink.UUID, out var attachmentPoint))
                            continue;
                        slot = attachmentPoint.ToString();
                        break;
                    }
                }

                // Failures from these three exception types in a notification are swallowed, so
                // one failed handler does not stop the remaining links from being processed.
                try
                {
                    await _corrade.NotificationAssemblies.Execute("outfit",
                        new object[]
                        {
                            new OutfitEventArgs
                            {
                                Action = itemLink.IsAttachable() ? "detach" : "unwear",
                                Name = itemLink.Name,
                                Description = itemLink.Description,
                                Item = itemLink.UUID,
                                Asset = itemLink.AssetUUID,
                                Entity = itemLink.AssetType,
                                Creator = itemLink.CreatorID,
                                Permissions = itemLink.Permissions,
                                Inventory = itemLink.InventoryType,
                                Replace = true,
                                Slot = slot
                            }
                        });
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (NullReferenceException)
                {
                }
            }

            // All removals run concurrently. Each callback logs a failure but drops the local
            // inventory store node either way.
            var tasks = new List<Task>();

            foreach (var itemLink in scheduledRemovals)
            {
                var task = _corrade.AisClient.RemoveItem(itemLink, (success, id) =>
                {
                    if (!success) _log.Warn(new LogMessage(Strings.Unable_to_remove_inventory_item, id));
                    _corrade.Inventory.Store.RemoveNodeFor(itemLink);
                });
                tasks.Add(task);
            }

            // All removals finish before any new link is added to the current outfit folder.
            await Task.WhenAll(tasks);

            // Links are added for the full final list, including body parts kept from the previous
            // outfit.
            Grid.Inventory.AddLink(_corrade, equippableItems, millisecondsTimeout);

            await _corrade.Appearance.ReplaceOutfit(equippableItems, false, _cancellationToken);

            // Marks the cached current outfit folder as stale after its links were removed and
            // added.
            var currentOutfitFolderNode = _corrade.Inventory.Store.GetNodeFor(Grid.Inventory.COF.UUID);
            if (currentOutfitFolderNode is not null) currentOutfitFolderNode.NeedsUpdate = true;

            // The attachment map is read again so attachment points reflect the outfit after
            // ReplaceOutfit.
            currentlyEquippedItems = _corrade.Appearance.GetAttachmentsByItemId();
            foreach (var inventoryItem in equippableItems)
            {
                var slot = string.Empty;
                switch (inventoryItem)
                {
                    case InventoryWearable:
                        slot = ((InventoryWearable)inventoryItem).WearableType.ToString();
                        break;
                    case InventoryObject or InventoryAttachment:
                    {
                        // Objects that did not end up attached after the replacement are skipped
                        // and get no "attach" notification.
                        if (!currentlyEquippedItems.TryGetValue(inventoryItem.UUID, out var attachmentPoint))
                            continue;
                        slot = attachmentPoint.ToString();
                        break;
                    }
                }

                // Exceptions are swallowed here for the same reason as in the removal
                // notifications above.
                try
                {
                    await _corrade.NotificationAssemblies.Execute("outfit",
                        new object[]
                        {
                            new OutfitEventArgs
                            {
                                Action = inventoryItem.IsAttachable() ? "attach" : "wear",
                                Name = inventoryItem.Name,
                                Description = inventoryItem.Description,
                                Item = inventoryItem.UUID,
                                Asset = inventoryItem.AssetUUID,
                                Entity = inventoryItem.AssetType,
                                Creator = inventoryItem.CreatorID,
                                Permissions = inventoryItem.Permissions,
                                Inventory = inventoryItem.InventoryType,
                                Replace = true,
                                Slot = slot
                            }
                        });
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (NullReferenceException)
                {
                }
            }
        }

        /// <summary>
        /// Replaces the stored configuration with the object that raised the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// The method is lazy, so the timeout exception is thrown only when the caller starts
        /// enumerating it. It lists the folder's direct contents sorted by date and yields only
        /// items whose link resolves to something wearable. The resolved target is yielded, not the
        /// link, and subfolders are ignored.
        /// </summary>
        private static IEnumerable<InventoryItem> GetEquippableInventoryItems(Corrade corrade,
            InventoryBase inventoryFolder, int millisecondsTimeout)
        {
            foreach (var inventoryBase in corrade.Inventory.FolderContents(inventoryFolder.UUID,
                         corrade.Self.AgentID, true, true, InventorySortOrder.ByDate, millisecondsTimeout) ??
                     throw new CommandException(Error.TimeoutGettingFolderContents))
                switch (inventoryBase)
                {
                    case InventoryItem:
                        // Links are followed to their target item, and items whose link does not
                        // resolve are dropped without a log entry.
                        if (inventoryBase is InventoryItem inventoryItem &&
                            inventoryItem.ResolveItemLink(corrade, millisecondsTimeout, out InventoryItem resolvedItem) &&
                            resolvedItem.CanBeWorn())
                            yield return resolvedItem;
                        break;
                }
        }
    }
}
