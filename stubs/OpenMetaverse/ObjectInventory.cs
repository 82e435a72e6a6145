// Part of the stand-in for the OpenMetaverse library: taking objects of a region into the agent's
// inventory.
using System.Linq;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class InventoryManager
    {
        /// <summary>
        /// Takes an object of the current region, with its linked primitives, into a folder of the
        /// agent's inventory; a copy leaves the object where it is. Only objects the agent may
        /// modify are taken.
        /// </summary>
        public void RequestDeRezToInventory(uint objectLocalID, DeRezDestination destType, UUID destFolder,
            UUID transactionID)
        {
            var simulator = Client.Network.CurrentSim;
            Client.Objects.Change(simulator, objectLocalID, worldObject =>
            {
                Agent.Inventory.Add(new WorldInventory
                {
                    ID = UUID.Random().ToString(), Parent = destFolder.ToString(), Name = worldObject.Name,
                    Description = worldObject.Description, Asset = UUID.Random().ToString()
                });
                if (destType == DeRezDestination.AgentInventoryCopy) return;
                Client.Objects.Killed(simulator, objectLocalID);
                simulator.Region.Objects.RemoveAll(o => o.LocalID == objectLocalID || o.Parent == objectLocalID);
            });
        }
    }
}
