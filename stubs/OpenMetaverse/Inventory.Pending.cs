// Part of the stand-in for the OpenMetaverse library: inventory members the object commands call.
// pending: owned by issue 7
using System.Linq;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class InventoryItem
    {
        public AssetType AssetType;
    }

    /// <summary>
    /// A folder or item as the local inventory store holds it.
    /// </summary>
    public partial class InventoryNode
    {
        public InventoryBase Data;
        public bool NeedsUpdate;
    }

    public partial class InventoryStore
    {
        public InventoryNode GetNodeFor(UUID id)
        {
            return TryGetValue(id, out var item) ? new InventoryNode { Data = item } : null;
        }
    }

    public partial class InventoryManager
    {
        /// <summary>
        /// The folder of the root folder named for the type (Objects, Notecards, ...), else the root.
        /// </summary>
        public UUID FindFolderForType(AssetType type)
        {
            var root = Store.RootFolder;
            if (root is null) return UUID.Zero;
            return Store.GetContents(root.UUID).OfType<InventoryFolder>()
                .FirstOrDefault(folder => folder.Name == $"{type}s")?.UUID ?? root.UUID;
        }
    }
}
