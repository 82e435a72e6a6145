// Part of the stand-in for the OpenMetaverse library: inventory members the group notices call.
// pending: owned by issue 7 (inventory)
using System;
using System.Linq;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class InventoryManager
    {
        /// <summary>
        /// The folder for new items of a type; the root folder while folders have no type.
        /// </summary>
        public UUID FindFolderForType(AssetType type)
        {
            return Store.RootFolder?.UUID ?? UUID.Zero;
        }

        /// <summary>
        /// Answers whether the item is in the agent's inventory to be updated.
        /// </summary>
        public void RequestUpdateItem(InventoryItem item, Action<bool> callback)
        {
            Reply(() => callback(Agent.Inventory.Any(entry => entry.Key == item.UUID)));
        }
    }
}
