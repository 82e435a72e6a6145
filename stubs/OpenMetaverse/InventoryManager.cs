// Part of the stand-in for the OpenMetaverse library: the agent's inventory, as the stand-in
// grid's world holds it.
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class InventoryStore(InventoryManager manager)
    {
        private World World => manager.GridWorld;
        private WorldAgent Agent => manager.GridAgent;

        public InventoryFolder RootFolder
        {
            get
            {
                if (World is null) return null;
                lock (World)
                    return Agent.Inventory.FirstOrDefault(entry => entry.Parent is null) is { } root
                        ? (InventoryFolder)root.ToInventory(Agent.Key)
                        : null;
            }
        }

        public InventoryBase this[UUID id] => TryGetValue(id, out var item) ? item : null;

        public bool TryGetValue(UUID id, out InventoryBase item)
        {
            item = null;
            if (World is null) return false;
            lock (World)
                item = Agent.Inventory.FirstOrDefault(entry => entry.Key == id)?.ToInventory(Agent.Key);
            return item is not null;
        }

        /// <summary>
        /// The folders and items directly in a folder.
        /// </summary>
        public List<InventoryBase> GetContents(UUID folder)
        {
            if (World is null) return new List<InventoryBase>();
            lock (World)
                return Agent.Inventory.Where(entry => entry.Parent is not null && UUID.Parse(entry.Parent) == folder)
                    .Select(entry => entry.ToInventory(Agent.Key)).ToList();
        }
    }

    public partial class InventoryManager : StandInManager
    {
        public InventoryManager(GridClient client) : base(client)
        {
            Store = new InventoryStore(this);
        }

        internal World GridWorld => World;
        internal WorldAgent GridAgent => Agent;
        public InventoryStore Store { get; }
    }
}
