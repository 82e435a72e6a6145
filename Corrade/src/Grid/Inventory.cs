using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

/// <summary>
/// Finds items and folders in the agent's inventory.
/// </summary>
public static partial class Inventory
{
    /// <summary>
    /// An item or folder given by its key, or by its path from the root folder.
    /// </summary>
    public static Task<InventoryBase> GetInventoryBase(this Corrade corrade, string item, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(UUID.TryParse(item, out var itemUUID)
            ? corrade.Inventory.Store[itemUUID]
            : corrade.FindInventory(item, Constants.Corrade.pathSeparator, Constants.Corrade.pathSeparatorEscape,
                millisecondsTimeout));
    }

    /// <summary>
    /// Walks a path such as /My Inventory/Objects/Box from the root folder, or from the given
    /// folder; the escape character lets a name hold the separator.
    /// </summary>
    public static InventoryBase FindInventory(this Corrade corrade, string path, char separator, char? escape,
        int millisecondsTimeout, InventoryFolder root = null, StringComparison comparison = StringComparison.Ordinal)
    {
        var names = SplitPath(path, separator, escape).ToList();
        InventoryBase current = root ?? corrade.Inventory.Store.RootFolder;
        if (current is null || names.Count == 0) return null;
        if (root is null)
        {
            if (!string.Equals(names[0], current.Name, comparison)) return null;
            names.RemoveAt(0);
        }

        foreach (var name in names)
        {
            if (current is not InventoryFolder folder) return null;
            current = corrade.Inventory.Store.GetContents(folder.UUID)
                .FirstOrDefault(entry => string.Equals(entry.Name, name, comparison));
            if (current is null) return null;
        }

        return current;
    }

    private static IEnumerable<string> SplitPath(string path, char separator, char? escape)
    {
        var name = new StringBuilder();
        for (var i = 0; i < path.Length; ++i)
        {
            if (escape is not null && path[i] == escape && i + 1 < path.Length)
            {
                name.Append(path[++i]);
                continue;
            }

            if (path[i] != separator)
            {
                name.Append(path[i]);
                continue;
            }

            if (name.Length != 0) yield return name.ToString();
            name.Clear();
        }

        if (name.Length != 0) yield return name.ToString();
    }
}
