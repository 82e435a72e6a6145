/*
 * Carries out the forced "attachall" RLV command by wearing or attaching the items found under a
 * named folder inside the "#RLV" inventory folder, subfolders included. Manifest finds "#RLV"
 * under the inventory root, then the folder named by the rule option beneath it. It records what
 * is currently attached and then walks the folder's whole tree. Links are resolved to their
 * targets first, and each wearable or attachable item is worn or attached and then announced
 * through the "outfit" notification.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Events;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using Corrade.Structures;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.RLV.Inventory;

public class AttachAll : Behaviour
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    /// <summary>
    /// Leaves every field at its default, so _configuration stays null and no change handler is
    /// attached.
    /// </summary>
    public AttachAll()
    {
    }

    public AttachAll(
        Corrade corrade,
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

    protected override void Dispose(bool disposing)
    {
        // Null when the parameterless constructor was used, which never subscribed.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "attachall";

    public override BehaviourCategory Category => BehaviourCategory.Inventory;

    public override async Task Manifest(string message, RLVRule rule, UUID senderID)
    {
        // Only the exact, case-sensitive parameter "force" acts; any other value, such as "Force"
        // or an empty one, returns without doing anything.
        if (rule.Param != "force")
            return;
        // The "#RLV" name is matched ordinally, starting from the inventory root, with '/'
        // separating path segments.
        var rlvInventoryBase = Grid.Inventory.FindInventory(
            _corrade,
            "#RLV",
            '/',
            null,
            Constants.Corrade.servicesTimeout,
            _corrade.Inventory.Store.RootFolder,
            StringComparison.Ordinal);
        // A missing result or anything other than a folder ends the command silently.
        if (!(rlvInventoryBase is InventoryFolder rlvInventoryFolder))
            return;
        // The option path below "#RLV" is matched ignoring case, so "Outfits/Red" also finds
        // "outfits/red".
        var folderInventoryBase = Grid.Inventory.FindInventory(_corrade,
            rule.Option,
            '/',
            null,
            Constants.Corrade.servicesTimeout,
            rlvInventoryFolder,
            StringComparison.OrdinalIgnoreCase);
        if (!(folderInventoryBase is InventoryFolder folderInventoryFolder))
            return;
        // Taken before anything is attached, this maps each attachment's item UUID (the second
        // tuple element) to the text of its third element as it stood beforehand; ToDictionary
        // throws if the same UUID appears twice.
        var currentAttachments = Grid.Inventory.GetAttachments(_corrade, Constants.Corrade.servicesTimeout)
            .ToDictionary(o => o.Item2.UUID, o => o.Item3.ToString());
        foreach (var currentInventoryBase in Grid.Inventory.GetInventoryRecursive(_corrade, folderInventoryFolder.UUID, Constants.Corrade.servicesTimeout))
        {
            if (!(currentInventoryBase is InventoryItem inventoryItem))
                continue;
            // A link that cannot be resolved is logged with its own UUID and skipped, and the loop
            // goes on with the remaining items.
            if (!Grid.Inventory.ResolveItemLink(inventoryItem, _corrade, Constants.Corrade.servicesTimeout, out var resolvedInventoryItem))
            {
                _log.Warn(new LogMessage(Strings.Unable_to_resolve_item_link), (string)inventoryItem.UUID);
                continue;
            }

            // From here on the target item is used, so the switch and the slot lookup see its real
            // type and UUID rather than the link's.
            inventoryItem = resolvedInventoryItem;
            // Resolved items that are neither wearables nor objects or attachments match no case
            // and are ignored.
            switch (inventoryItem)
            {
                case InventoryWearable inventoryWearable:
                    await Grid.Inventory.Wear(_corrade,
                        inventoryWearable,
                        true,
                        Constants.Corrade.servicesTimeout,
                        _cancellationToken);
                    await _corrade.NotificationAssemblies.Execute("outfit",
                        new OutfitEventArgs
                        {
                            Action = "wear",
                            Name = inventoryWearable.Name,
                            Description = inventoryWearable.Description,
                            Item = inventoryWearable.UUID,
                            Asset = inventoryWearable.AssetUUID,
                            Entity = inventoryWearable.AssetType,
                            Creator = inventoryWearable.CreatorID,
                            Permissions = inventoryWearable.Permissions,
                            Inventory = inventoryWearable.InventoryType,
                            Replace = true,
                            Slot = inventoryWearable.WearableType.ToString()
                        });
                    break;
                case InventoryObject or InventoryAttachment:
                    await Grid.Inventory.Attach(_corrade,
                        inventoryItem,
                        AttachmentPoint.Default,
                        true,
                        Constants.Corrade.servicesTimeout,
                        _cancellationToken);
                    // An item that was already attached before the command reports its slot from
                    // the earlier snapshot; an item missing from it reports
                    // AttachmentPoint.Default.ToString().
                    if (!currentAttachments.TryGetValue(inventoryItem.UUID, out var currentSlot))
                        currentSlot = AttachmentPoint.Default.ToString();
                    await _corrade.NotificationAssemblies.Execute("outfit",
                        new OutfitEventArgs
                        {
                            Action = "attach",
                            Name = inventoryItem.Name,
                            Description = inventoryItem.Description,
                            Item = inventoryItem.UUID,
                            Asset = inventoryItem.AssetUUID,
                            Entity = inventoryItem.AssetType,
                            Creator = inventoryItem.CreatorID,
                            Permissions = inventoryItem.Permissions,
                            Inventory = inventoryItem.InventoryType,
                            Replace = true,
                            Slot = currentSlot
                        });
                    break;
            }
        }
    }

    /// <summary>
    /// Stores the instance that raised the change, so later reads and Dispose use that object.
    /// </summary>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
