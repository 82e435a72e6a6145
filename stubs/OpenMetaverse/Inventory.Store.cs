// Part of the stand-in for the OpenMetaverse library: the store telling of entries added to,
// changed in and removed from the agent's inventory, and of items the grid sends on a fetch.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class InventoryObjectAddedEventArgs(InventoryBase obj) : EventArgs
    {
        public InventoryBase Obj { get; } = obj;
    }

    public partial class InventoryObjectRemovedEventArgs(InventoryBase obj) : EventArgs
    {
        public InventoryBase Obj { get; } = obj;
    }

    public partial class InventoryObjectUpdatedEventArgs(InventoryBase oldObject, InventoryBase newObject) : EventArgs
    {
        public InventoryBase OldObject { get; } = oldObject;
        public InventoryBase NewObject { get; } = newObject;
    }

    public partial class ItemReceivedEventArgs(InventoryItem item) : EventArgs
    {
        public InventoryItem Item { get; } = item;
    }

    public partial class InventoryStore
    {
        public event EventHandler<InventoryObjectAddedEventArgs> InventoryObjectAdded;
        public event EventHandler<InventoryObjectRemovedEventArgs> InventoryObjectRemoved;
        public event EventHandler<InventoryObjectUpdatedEventArgs> InventoryObjectUpdated;

        /// <summary>
        /// Writes the agent's inventory, as the grid holds it, to the file.
        /// </summary>
        public void SaveToDisk(string filename)
        {
            if (World is null) return;
            string json;
            lock (World) json = JsonSerializer.Serialize(Agent.Inventory);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filename))!);
            File.WriteAllText(filename, json);
        }

        internal void Added(WorldInventory entry)
        {
            var added = entry.ToInventory(Agent.Key);
            Task.Run(() => InventoryObjectAdded?.Invoke(this, new InventoryObjectAddedEventArgs(added)));
        }

        internal void Removed(InventoryBase removed)
        {
            Task.Run(() => InventoryObjectRemoved?.Invoke(this, new InventoryObjectRemovedEventArgs(removed)));
        }

        internal void Updated(InventoryBase old, WorldInventory entry)
        {
            var updated = entry.ToInventory(Agent.Key);
            Task.Run(() => InventoryObjectUpdated?.Invoke(this, new InventoryObjectUpdatedEventArgs(old, updated)));
        }
    }

    public partial class InventoryManager
    {
        public event EventHandler<ItemReceivedEventArgs> ItemReceived;

        /// <summary>
        /// The grid answers a fetch with the item.
        /// </summary>
        private void Fetched(UUID itemID)
        {
            Reply(() =>
            {
                if (Store[itemID] is InventoryItem item) ItemReceived?.Invoke(this, new ItemReceivedEventArgs(item));
            });
        }
    }
}
