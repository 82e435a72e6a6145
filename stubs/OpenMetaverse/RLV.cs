// Part of the stand-in for the OpenMetaverse library: the movements that RLV behaviours ask for:
// a teleport to a region's handle, a turn to a heading, and the items of the agent's inventory.
using System;

namespace OpenMetaverse
{
    public partial class AgentManager
    {
        public bool RequestTeleport(ulong regionHandle, Vector3 position)
        {
            return Teleport(regionHandle, position, Vector3.Zero);
        }

        public bool RequestTeleport(ulong regionHandle, Vector3 position, Vector3 lookAt)
        {
            return Teleport(regionHandle, position, lookAt);
        }
    }

    public partial class AgentMovement
    {
        /// <summary>
        /// Turns the body to the heading, in radians about the vertical axis.
        /// </summary>
        public void UpdateFromHeading(double heading, bool reliable)
        {
            BodyRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)heading);
            SendUpdate(reliable);
        }
    }

    public partial class InventoryStore
    {
        public bool Contains(UUID id)
        {
            return this[id] is not null;
        }
    }

    public partial class InventoryManager
    {
        /// <summary>
        /// The agent's item of the key, as the grid keeps it; null when it holds none.
        /// </summary>
        public InventoryItem FetchItem(UUID itemID, UUID ownerID, int timeoutMS)
        {
            return ownerID == Client.Self.AgentID ? Store[itemID] as InventoryItem : null;
        }
    }
}
