// Part of the stand-in for the OpenMetaverse library: the items inside objects (task inventory).
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class InventoryManager
    {
        /// <summary>
        /// The items inside an object of a connected region; null when there is no such object.
        /// </summary>
        public List<InventoryBase> GetTaskInventory(UUID objectID, uint objectLocalID, int timeoutMS)
        {
            if (!Client.Network.Connected) return null;
            var (_, worldObject) = World.FindObject(objectID);
            if (worldObject is null) return null;
            lock (World)
                return worldObject.Inventory
                    .Select(item => item.ToInventory(worldObject.Owner is null ? UUID.Zero : UUID.Parse(worldObject.Owner)))
                    .ToList();
        }

        /// <summary>
        /// Puts an item into an object of the current region: an item already inside is updated,
        /// any other is copied in.
        /// </summary>
        public void UpdateTaskInventory(uint objectLocalID, InventoryItem item)
        {
            Client.Objects.Change(Client.Network.CurrentSim, objectLocalID, worldObject =>
            {
                var inside = worldObject.Inventory.FirstOrDefault(entry => entry.Key == item.UUID);
                if (inside is null)
                    worldObject.Inventory.Add(inside = new WorldInventory
                    {
                        ID = UUID.Random().ToString(), Asset = item.AssetUUID.ToString(), Type = item.AssetType,
                        Inventory = item.InventoryType
                    });
                inside.Name = item.Name;
                inside.Description = item.Description;
            });
        }

        public void RemoveTaskInventory(uint objectLocalID, UUID itemID, Simulator simulator)
        {
            Client.Objects.Change(simulator, objectLocalID,
                worldObject => worldObject.Inventory.RemoveAll(entry => entry.Key == itemID));
        }

        /// <summary>
        /// Moves an item out of an object into a folder of the agent's inventory.
        /// </summary>
        public void MoveTaskInventory(uint objectLocalID, UUID itemID, UUID folderID, Simulator simulator)
        {
            Client.Objects.Change(simulator, objectLocalID, worldObject =>
            {
                if (worldObject.Inventory.FirstOrDefault(entry => entry.Key == itemID) is not { } item) return;
                worldObject.Inventory.Remove(item);
                item.Parent = folderID.ToString();
                Agent.Inventory.Add(item);
            });
        }

        /// <summary>
        /// Stores new text for a notecard inside an object.
        /// </summary>
        public void RequestUpdateNotecardTask(byte[] data, UUID notecardID, UUID taskID,
            System.Action<bool, string, UUID, UUID> callback)
        {
            Reply(() =>
            {
                var (_, worldObject) = World.FindObject(taskID);
                if (worldObject?.Inventory.FirstOrDefault(entry => entry.Key == notecardID) is not { } item ||
                    !new OpenMetaverse.Assets.AssetTypes.AssetNotecard { AssetData = data }.Decode())
                {
                    callback(false, "failed", notecardID, UUID.Zero);
                    return;
                }

                item.Asset = World.StoreAsset(OpenMetaverse.Types.AssetType.Notecard, data).ToString();
                callback(true, "complete", notecardID, UUID.Parse(item.Asset));
            });
        }
    }
}
