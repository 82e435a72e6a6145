// Part of the stand-in for the OpenMetaverse library: wearing an object of the region and dropping
// a worn object into the region.
using System;
using System.Linq;
using OpenMetaverse.Primitives;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class ObjectManager
    {
        /// <summary>
        /// Takes an object of the region that the agent owns into the agent's objects folder and
        /// wears it on the point; the region tells of the worn object with an update naming the item.
        /// </summary>
        public void AttachObject(Simulator simulator, uint localID, AttachmentPoint attachPoint, Quaternion rotation)
        {
            if (!Client.Network.Connected || simulator is null) return;
            lock (World)
            {
                if (simulator.Region.FindObject(localID) is not { } worldObject || worldObject.OwnerKey != Agent.Key ||
                    !string.Equals(Agent.Region, simulator.Name)) return;
                var folder = Client.Inventory.FindFolderForType(FolderType.Object);
                var item = new WorldInventory
                {
                    ID = UUID.Random().ToString(), Parent = folder.ToString(), Name = worldObject.Name,
                    Description = worldObject.Description, Type = AssetType.Object, Inventory = InventoryType.Object,
                    Creator = worldObject.Creator ?? Agent.ID, Asset = UUID.Random().ToString()
                };
                Agent.Inventory.Add(item);
                simulator.Region.Objects.RemoveAll(o => o.LocalID == localID || o.Parent == localID);
                var attachment = new WorldAttachment
                {
                    ID = worldObject.ID, Item = item.ID,
                    Point = attachPoint == AttachmentPoint.Default ? AttachmentPoint.RightHand : attachPoint
                };
                Agent.Attachments.Add(attachment);
                var agent = Agent;
                Reply(() => ObjectUpdate?.Invoke(this,
                    new PrimEventArgs(simulator, attachment.ToPrimitive(agent, simulator.Handle), 0, true, true)));
            }
        }

        /// <summary>
        /// Drops an object the agent wears to the ground where the agent stands; its item leaves
        /// the agent's inventory and the object stays the agent's.
        /// </summary>
        public void DropObject(Simulator simulator, uint localID)
        {
            if (!Client.Network.Connected || simulator is null) return;
            lock (World)
            {
                if (Agent.Attachments.FirstOrDefault(a => a.LocalID == localID) is not { } attachment ||
                    !string.Equals(Agent.Region, simulator.Name)) return;
                Agent.Attachments.Remove(attachment);
                var item = Agent.Item(attachment.ItemKey);
                if (item is not null) Agent.Inventory.Remove(item);
                simulator.Region.Objects.Add(new WorldObject
                {
                    ID = attachment.ID, LocalID = simulator.Region.NextLocalID(), Name = item?.Name ?? "Object",
                    Description = item?.Description ?? string.Empty, Owner = Agent.ID, Creator = item?.Creator ?? Agent.ID,
                    Position = Agent.Position, Created = DateTime.UtcNow
                });
            }
        }

        /// <summary>
        /// The properties of an object worn by an agent of the region: named after its item, owned
        /// by its wearer; null when no agent there wears it.
        /// </summary>
        private Primitive.ObjectProperties WornProperties(Simulator simulator, uint localID)
        {
            foreach (var agent in World.Agents.Where(agent =>
                         string.Equals(agent.Region, simulator.Name) && World.IsOnline(agent)))
                if (agent.Attachments.FirstOrDefault(a => a.LocalID == localID) is { } attachment)
                {
                    var item = agent.Item(attachment.ItemKey);
                    return new Primitive.ObjectProperties
                    {
                        ObjectID = attachment.Key, OwnerID = agent.Key, LastOwnerID = agent.Key,
                        CreatorID = item?.Creator is null ? agent.Key : UUID.Parse(item.Creator),
                        Name = item?.Name ?? "Object", Description = item?.Description ?? string.Empty,
                        Permissions = new Permissions((uint)PermissionMask.All, 0, 0,
                            (uint)(item?.NextOwnerMask ?? PermissionMask.All), (uint)(item?.OwnerMask ?? PermissionMask.All)),
                        TouchName = string.Empty, SitName = string.Empty
                    };
                }

            return null;
        }
    }
}
