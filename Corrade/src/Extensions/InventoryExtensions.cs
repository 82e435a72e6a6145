using System.Collections.Generic;
using OpenMetaverse;

namespace Corrade.Extensions
{
    public static class InventoryExtensions
    {
        /// <summary>
        /// Moves an item or folder into the trash, naming the trash among the destinations; an
        /// entry already in the trash stays.
        /// </summary>
        public static void DeRezInventoryItem(this Corrade corrade, InventoryBase item, UUID rootFolderUUID,
            int millisecondsTimeout, SynchronizedCollection<UUID> destinations, out bool alreadyInTrash)
        {
            var trashUUID = corrade.Inventory.FindFolderForType(FolderType.Trash);
            alreadyInTrash = false;
            for (var parent = item.ParentUUID; parent != UUID.Zero && parent != rootFolderUUID;
                 parent = corrade.Inventory.Store[parent]?.ParentUUID ?? UUID.Zero)
                alreadyInTrash |= parent == trashUUID;
            if (alreadyInTrash || corrade.Inventory.Store[trashUUID] is not InventoryFolder trash) return;
            corrade.Inventory.Move(item, trash);
            destinations.Add(trashUUID);
        }
    }
}
