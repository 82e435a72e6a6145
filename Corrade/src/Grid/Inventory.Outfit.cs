using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Grid;

/// <summary>
/// What the agent wears: attachments, wearables and the links of the current outfit folder.
/// </summary>
public static partial class Inventory
{
    /// <summary>
    /// The current outfit folder, as last found.
    /// </summary>
    public static InventoryFolder COF { get; private set; }

    public static bool IsAttachable(this InventoryBase item)
    {
        return item is InventoryObject or InventoryAttachment;
    }

    public static bool CanBeWorn(this InventoryItem item)
    {
        return item.IsAttachable() || item is InventoryWearable;
    }

    public static bool IsBodyPart(InventoryItem item, Corrade corrade, int millisecondsTimeout)
    {
        return item.ResolveItemLink(corrade, millisecondsTimeout, out var resolved) &&
               resolved is InventoryWearable { AssetType: AssetType.Bodypart };
    }

    /// <summary>
    /// The item a link points to, or the item itself when it is no link.
    /// </summary>
    public static bool ResolveItemLink(this InventoryBase item, Corrade corrade, int millisecondsTimeout,
        out InventoryItem resolved)
    {
        resolved = item as InventoryItem;
        if (resolved is { AssetType: AssetType.Link })
            resolved = corrade.Inventory.Store[resolved.AssetUUID] as InventoryItem;
        return resolved is not null;
    }

    /// <summary>
    /// The links in the current outfit folder.
    /// </summary>
    public static IEnumerable<InventoryItem> GetCurrentOutfitFolderLinks(Corrade corrade, int millisecondsTimeout)
    {
        COF = corrade.Inventory.Store[corrade.Inventory.FindFolderForType(FolderType.CurrentOutfit)] as InventoryFolder;
        if (COF is null) return [];
        return (corrade.Inventory.FolderContents(COF.UUID, corrade.Self.AgentID, false, true,
                    InventorySortOrder.ByDate, millisecondsTimeout) ?? [])
            .OfType<InventoryItem>().Where(item => item.AssetType == AssetType.Link);
    }

    /// <summary>
    /// Links the items that have no link yet into the current outfit folder.
    /// </summary>
    public static void AddLink(Corrade corrade, IEnumerable<InventoryItem> items, int millisecondsTimeout)
    {
        var linked = GetCurrentOutfitFolderLinks(corrade, millisecondsTimeout).Select(link => link.AssetUUID)
            .ToHashSet();
        if (COF is null) return;
        foreach (var item in items.Where(item => linked.Add(item.UUID)))
        {
            var created = new TaskCompletionSource<bool>();
            corrade.Inventory.CreateLink(COF.UUID, item, (success, _) => created.TrySetResult(success));
            created.Task.Wait(millisecondsTimeout);
        }
    }

    /// <summary>
    /// Removes the current outfit folder's links to the items that match.
    /// </summary>
    private static void RemoveLinks(Corrade corrade, Func<InventoryItem, bool> match, int millisecondsTimeout)
    {
        foreach (var link in GetCurrentOutfitFolderLinks(corrade, millisecondsTimeout).ToList())
            if (!link.ResolveItemLink(corrade, millisecondsTimeout, out var item) || match(item))
                corrade.Inventory.RemoveItem(link.UUID);
    }

    public static Task Attach(Corrade corrade, InventoryItem item, AttachmentPoint point, bool replace,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        corrade.Appearance.Attach(item, point, replace);
        var worn = corrade.Appearance.GetAttachmentsByItemId();
        RemoveLinks(corrade, attached => attached.IsAttachable() && !worn.ContainsKey(attached.UUID),
            millisecondsTimeout);
        AddLink(corrade, [item], millisecondsTimeout);
        return Task.CompletedTask;
    }

    public static Task Detach(Corrade corrade, InventoryItem item, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        corrade.Appearance.Detach(item);
        RemoveLinks(corrade, attached => attached.UUID == item.UUID, millisecondsTimeout);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Wears a wearable; replacing takes off the wearable of the same type.
    /// </summary>
    public static Task Wear(Corrade corrade, InventoryWearable wearable, bool replace, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        corrade.Appearance.AddToOutfit([wearable], replace);
        if (replace)
            RemoveLinks(corrade, worn => worn is InventoryWearable other && other.UUID != wearable.UUID &&
                                         other.WearableType == wearable.WearableType, millisecondsTimeout);
        AddLink(corrade, [wearable], millisecondsTimeout);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The wearables linked in the current outfit folder.
    /// </summary>
    public static IEnumerable<InventoryWearable> GetWearables(Corrade corrade, int millisecondsTimeout)
    {
        foreach (var link in GetCurrentOutfitFolderLinks(corrade, millisecondsTimeout))
            if (link.ResolveItemLink(corrade, millisecondsTimeout, out var item) && item is InventoryWearable wearable)
                yield return wearable;
    }

    /// <summary>
    /// The objects the agent wears in its region, with the items they came from and their points.
    /// </summary>
    public static IEnumerable<(Primitive primitive, InventoryItem item, AttachmentPoint point)> GetAttachments(
        this Corrade corrade, int millisecondsTimeout)
    {
        var points = corrade.Appearance.GetAttachmentsByItemId();
        foreach (var (primitive, itemUUID) in WornPrimitives(corrade))
            if (points.TryGetValue(itemUUID, out var point) && corrade.Inventory.Store[itemUUID] is InventoryItem item)
                yield return (primitive, item, point);
    }

    /// <summary>
    /// The objects the agent wears that came from no item of its inventory.
    /// </summary>
    public static IEnumerable<(Primitive primitive, AttachmentPoint point)> GetTemporaryAttachments(Corrade corrade)
    {
        var points = corrade.Appearance.GetAttachmentsByItemId();
        foreach (var (primitive, itemUUID) in WornPrimitives(corrade))
            if (points.TryGetValue(itemUUID, out var point) && corrade.Inventory.Store[itemUUID] is null)
                yield return (primitive, point);
    }

    private static IEnumerable<(Primitive, UUID)> WornPrimitives(Corrade corrade)
    {
        if (corrade.Network.CurrentSim is not { } simulator) yield break;
        foreach (var primitive in simulator.ObjectsPrimitives.Copy().Values.Where(primitive =>
                     primitive.ParentID == corrade.Self.LocalID && primitive.NameValues is not null))
            if (UUID.TryParse(primitive.NameValues.Where(value => value.Name == "AttachItemID")
                    .Select(value => value.Value.ToString()).FirstOrDefault(), out var itemUUID))
                yield return (primitive, itemUUID);
    }
}
