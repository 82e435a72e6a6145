// Part of the stand-in for the OpenMetaverse library: rezzing an object of the agent's inventory
// into a region.
using System;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class InventoryManager
    {
        /// <summary>
        /// Makes an object of the region from an object item of the agent, owned by the agent and
        /// set to the group; an item the agent may not copy leaves the inventory. The region tells of
        /// the new object with an update marked as created by the agent.
        /// </summary>
        public void RequestRezFromInventory(Simulator simulator, Quaternion rotation, Vector3 position,
            InventoryItem item, UUID groupOwner, UUID queryID, bool rezSelected)
        {
            if (!Client.Network.Connected || simulator is null) return;
            WorldObject worldObject;
            lock (World)
            {
                if (Agent.Item(item.UUID) is not { Folder: false, Type: AssetType.Object } entry) return;
                worldObject = new WorldObject
                {
                    ID = UUID.Random().ToString(), LocalID = simulator.Region.NextLocalID(), Name = entry.Name,
                    Description = entry.Description ?? string.Empty, Owner = Agent.ID, Creator = entry.Creator ?? Agent.ID,
                    Group = groupOwner.ToString(), Position = position, Orientation = rotation,
                    OwnerMask = entry.OwnerMask, NextOwnerMask = entry.NextOwnerMask, Created = DateTime.UtcNow
                };
                simulator.Region.Objects.Add(worldObject);
                if (!entry.OwnerMask.HasFlag(PermissionMask.Copy)) Agent.Inventory.Remove(entry);
            }

            Client.Objects.Created(simulator, worldObject);
        }
    }
}
