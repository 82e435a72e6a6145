// Part of the stand-in for the OpenMetaverse library: the kinds of inventory items and folders,
// and the tree of nodes the inventory store hands out.
using System.Collections.Generic;
using OpenMetaverse.Types;

namespace OpenMetaverse.Types
{
    public enum InventoryType : sbyte
    {
        Unknown = -1,
        Texture = 0,
        Sound = 1,
        CallingCard = 2,
        Landmark = 3,
        Object = 6,
        Notecard = 7,
        Folder = 8,
        RootCategory = 9,
        LSL = 10,
        Snapshot = 15,
        Attachment = 17,
        Wearable = 18,
        Animation = 19,
        Gesture = 20,
        Mesh = 22
    }
}

namespace OpenMetaverse
{
    public enum WearableType : byte
    {
        Shape = 0,
        Skin,
        Hair,
        Eyes,
        Shirt,
        Pants,
        Shoes,
        Socks,
        Jacket,
        Gloves,
        Undershirt,
        Underpants,
        Skirt,
        Alpha,
        Tattoo,
        Physics,
        Universal,
        Invalid = 255
    }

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
