// Part of the stand-in for the OpenMetaverse library: the kinds of inventory items and folders,
// and the tree of nodes the inventory store hands out.
using System.Collections.Generic;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class InventoryItem
    {
        public AssetType AssetType;
        public InventoryType InventoryType;
    }

    public partial class InventoryFolder
    {
        public FolderType PreferredType;
    }

    public class InventoryWearable(UUID itemID) : InventoryItem(itemID)
    {
        public WearableType WearableType;
    }

    public class InventoryObject(UUID itemID) : InventoryItem(itemID);

    public class InventoryAttachment(UUID itemID) : InventoryItem(itemID);

    public class InventoryNotecard(UUID itemID) : InventoryItem(itemID);

    public class InventoryLandmark(UUID itemID) : InventoryItem(itemID);

    public class InventoryLSL(UUID itemID) : InventoryItem(itemID);

    public class InventoryTexture(UUID itemID) : InventoryItem(itemID);

    public class InventoryAnimation(UUID itemID) : InventoryItem(itemID);

    public enum InventorySortOrder
    {
        ByName = 0,
        ByDate = 1,
        FoldersByName = 2,
        SystemFoldersToTop = 4
    }

    /// <summary>
    /// A folder or item in the inventory tree, with its children by key.
    /// </summary>
    public class InventoryNode(InventoryBase data, InventoryNode parent)
    {
        public InventoryBase Data { get; } = data;
        public InventoryNode Parent { get; } = parent;
        public bool NeedsUpdate { get; set; }
        public Dictionary<UUID, InventoryNode> Nodes { get; } = new();
    }

    public partial class InventoryObjectOfferedEventArgs
    {
        public AssetType AssetType { get; init; }
    }
}
