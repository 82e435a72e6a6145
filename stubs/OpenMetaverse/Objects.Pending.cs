// Part of the stand-in for the OpenMetaverse library: the objects of a region as the client sees
// them; here only the objects agents wear, each naming the inventory item it came from.
// pending: owned by issue 8 (objects and primitives); its region objects join the attachments.
using System.Linq;
using OpenMetaverse.Primitives;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class Simulator
    {
        public LockingDictionary<uint, Primitive> ObjectsPrimitives
        {
            get
            {
                var primitives = new LockingDictionary<uint, Primitive>();
                var world = Client.Network.Grid?.World;
                if (world is null) return primitives;
                lock (world)
                    foreach (var agent in world.Agents.Where(agent =>
                                 string.Equals(agent.Region, Region.Name) && world.IsOnline(agent)))
                    foreach (var attachment in agent.Attachments)
                        primitives[attachment.LocalID] = attachment.ToPrimitive(agent, Handle);
                return primitives;
            }
        }
    }

    public partial class AgentManager
    {
        public uint LocalID => Agent?.LocalID ?? 0;
    }

    public struct NameValue(string name, object value)
    {
        public string Name = name;
        public object Value = value;
    }
}

namespace OpenMetaverse.Primitives
{
    public partial class Primitive
    {
        public NameValue[] NameValues;
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class WorldAgent
    {
        private uint _localID;
        public uint LocalID => _localID == 0 ? _localID = World.NextLocalID() : _localID;
    }
}

namespace OpenMetaverse
{
    public partial class InventoryManager
    {
        /// <summary>
        /// The contents of an object; null when the region has no such object.
        /// </summary>
        public System.Collections.Generic.List<InventoryBase> GetTaskInventory(UUID objectID, uint objectLocalID,
            int millisecondsTimeout)
        {
            return null;
        }

        /// <summary>
        /// Puts a copy of an item of the agent into an object of the current region.
        /// </summary>
        public void UpdateTaskInventory(uint objectLocalID, InventoryItem item)
        {
        }

        public void RequestUpdateNotecardTask(byte[] data, UUID notecardID, UUID taskID,
            System.Action<bool, string, UUID, UUID> callback)
        {
            Reply(() => callback(false, "no such object", notecardID, UUID.Zero));
        }
    }
}
