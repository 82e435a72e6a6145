// Part of the stand-in for the OpenMetaverse library: uploads of new assets to the stand-in grid's
// asset store, items made from them, the grid's upload price and the client's own asset cache.
using System;
using System.Collections.Concurrent;
using System.Linq;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class NetworkManager
    {
        /// <summary>
        /// What the grid charges for an upload.
        /// </summary>
        public int UploadCost => Grid?.World.UploadCost ?? 0;
    }

    /// <summary>
    /// The assets the client keeps by key.
    /// </summary>
    public class AssetCache
    {
        private readonly ConcurrentDictionary<UUID, byte[]> _assets = new();

        public bool SaveAssetToCache(UUID assetID, byte[] data)
        {
            _assets[assetID] = data;
            return true;
        }
    }

    public partial class AssetManager
    {
        private AssetCache _cache;
        public AssetCache Cache => _cache ??= new AssetCache();

        /// <summary>
        /// Stores the data as a new asset and returns its key; zero when nothing could be stored.
        /// </summary>
        public UUID RequestUpload(AssetType type, byte[] data, bool storeLocal)
        {
            if (!Client.Network.Connected || data is not { Length: > 0 }) return UUID.Zero;
            return World.StoreAsset(type, data);
        }
    }

    public partial class InventoryManager
    {
        /// <summary>
        /// Stores new data for a gesture of the agent's inventory.
        /// </summary>
        public void RequestUploadGestureAsset(byte[] data, UUID gestureID, Action<bool, string, UUID, UUID> callback)
        {
            Reply(() =>
            {
                var entry = Agent.Inventory.FirstOrDefault(item => item.Key == gestureID && item.Type == AssetType.Gesture);
                if (entry is null || data is not { Length: > 0 })
                {
                    callback(false, "failed", gestureID, UUID.Zero);
                    return;
                }

                entry.Asset = World.StoreAsset(AssetType.Gesture, data).ToString();
                callback(true, "complete", gestureID, UUID.Parse(entry.Asset));
            });
        }

        /// <summary>
        /// Stores the data as a new asset and makes an item of it in a folder of the agent.
        /// </summary>
        public void RequestCreateItemFromAsset(byte[] data, string name, string description, AssetType assetType,
            InventoryType invType, UUID folderID, Permissions permissions, Action<bool, string, UUID, UUID> callback)
        {
            Reply(() =>
            {
                if (data is not { Length: > 0 } ||
                    !Agent.Inventory.Any(entry => entry.Folder && entry.Key == folderID))
                {
                    callback(false, data is not { Length: > 0 } ? "empty asset" : "no such folder", UUID.Zero,
                        UUID.Zero);
                    return;
                }

                var asset = World.StoreAsset(assetType, data);
                var item = new WorldInventory
                {
                    ID = UUID.Random().ToString(), Parent = folderID.ToString(), Name = name,
                    Description = description ?? string.Empty, Type = assetType, Inventory = invType,
                    Creator = Agent.ID, Asset = asset.ToString(),
                    NextOwnerMask = permissions.NextOwnerMask == PermissionMask.None
                        ? PermissionMask.Transfer
                        : permissions.NextOwnerMask
                };
                Agent.Inventory.Add(item);
                callback(true, "complete", item.Key, asset);
            });
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        public int UploadCost { get; set; } = 10;
    }
}
