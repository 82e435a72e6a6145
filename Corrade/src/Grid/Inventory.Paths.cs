using System.Collections.Generic;
using System.Linq;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Inventory
{
    /// <summary>
    /// Every folder and item below a folder, each folder before its contents.
    /// </summary>
    public static IEnumerable<InventoryBase> GetInventoryRecursive(Corrade corrade, UUID folderUUID,
        int millisecondsTimeout)
    {
        foreach (var entry in corrade.Inventory.FolderContents(folderUUID, corrade.Self.AgentID, true, true,
                     InventorySortOrder.ByDate, millisecondsTimeout) ?? [])
        {
            yield return entry;
            if (entry is not InventoryFolder) continue;
            foreach (var child in GetInventoryRecursive(corrade, entry.UUID, millisecondsTimeout))
                yield return child;
        }
    }

    /// <summary>
    /// The node and its parents, up to the root.
    /// </summary>
    public static IEnumerable<InventoryNode> GetInventoryPath(this InventoryNode node, Corrade corrade)
    {
        for (; node is not null; node = node.Parent) yield return node;
    }

    /// <summary>
    /// The path of an entry below a folder, the folder left out, each name with the separator
    /// escaped; null when the entry is not below the folder.
    /// </summary>
    public static string GetInventoryPath(InventoryBase item, Corrade corrade, InventoryFolder root, char separator,
        char escape)
    {
        if (item is null || root is null) return null;
        var names = new LinkedList<string>();
        for (var entry = item; entry.UUID != root.UUID; entry = corrade.Inventory.Store[entry.ParentUUID])
        {
            if (entry.ParentUUID == UUID.Zero) return null;
            names.AddFirst(entry.Name.Replace($"{separator}", $"{escape}{separator}"));
        }

        return names.Count == 0 ? null : string.Join(separator, names);
    }

    /// <summary>
    /// The entry as commands read and write its fields.
    /// </summary>
    public static object ToInventory(InventoryBase item)
    {
        return item;
    }
}
