// Part of the stand-in for the OpenMetaverse library: the stand-in grid's inventories and
// assets: the kinds and permissions of items, the shared library and the asset store.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse.Assets.AssetTypes;
using OpenMetaverse.Types;

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        /// <summary>
        /// The library every agent sees beside their own inventory.
        /// </summary>
        public List<WorldInventory> Library { get; set; } = new();

        public List<WorldAsset> Assets { get; set; } = new();

        public WorldAsset FindAsset(UUID id)
        {
            lock (this) return Assets.FirstOrDefault(asset => asset.Key == id);
        }

        /// <summary>
        /// Stores an asset under a new key and returns the key.
        /// </summary>
        public UUID StoreAsset(AssetType type, byte[] data)
        {
            var id = UUID.Random();
            lock (this) Assets.Add(new WorldAsset { ID = id.ToString(), Type = type, Data = Convert.ToBase64String(data) });
            return id;
        }
    }

    public partial class WorldInventory
    {
        public AssetType Type { get; set; } = AssetType.Unknown;
        public InventoryType Inventory { get; set; } = InventoryType.Unknown;
        public FolderType PreferredType { get; set; } = FolderType.None;
        public WearableType Wearable { get; set; } = WearableType.Invalid;
        public string Creator { get; set; }
        public PermissionMask OwnerMask { get; set; } = PermissionMask.All;
        public PermissionMask NextOwnerMask { get; set; } = PermissionMask.All;

        private InventoryBase NewEntry()
        {
            if (Folder) return new InventoryFolder(Key) { PreferredType = PreferredType };
            InventoryItem item = Type switch
            {
                AssetType.Clothing or AssetType.Bodypart => new InventoryWearable(Key) { WearableType = Wearable },
                AssetType.Object when Inventory == InventoryType.Attachment => new InventoryAttachment(Key),
                AssetType.Object => new InventoryObject(Key),
                AssetType.Notecard => new InventoryNotecard(Key),
                AssetType.Landmark => new InventoryLandmark(Key),
                AssetType.LSLText => new InventoryLSL(Key),
                AssetType.Texture => new InventoryTexture(Key),
                AssetType.Animation => new InventoryAnimation(Key),
                _ => new InventoryItem(Key)
            };
            item.AssetType = Type;
            item.InventoryType = Inventory != InventoryType.Unknown ? Inventory : Type switch
            {
                AssetType.Clothing or AssetType.Bodypart => InventoryType.Wearable,
                AssetType.Animation => InventoryType.Animation,
                AssetType.LSLText => InventoryType.LSL,
                AssetType.Gesture => InventoryType.Gesture,
                _ => Enum.IsDefined((InventoryType)Type) ? (InventoryType)Type : InventoryType.Unknown
            };
            item.Description = Description ?? string.Empty;
            item.AssetUUID = Asset is null ? UUID.Zero : UUID.Parse(Asset);
            item.CreatorID = Creator is null ? UUID.Zero : UUID.Parse(Creator);
            item.Permissions = new Permissions((uint)PermissionMask.All, 0, 0, (uint)NextOwnerMask, (uint)OwnerMask);
            return item;
        }

        /// <summary>
        /// A copy of this entry under a new key, for giving or copying.
        /// </summary>
        public WorldInventory Copy(string parent)
        {
            var copy = (WorldInventory)MemberwiseClone();
            copy.ID = UUID.Random().ToString();
            copy.Parent = parent;
            return copy;
        }
    }

    /// <summary>
    /// An asset: its bytes, given as base64, or a notecard's body text.
    /// </summary>
    public class WorldAsset
    {
        public string ID { get; set; }
        public AssetType Type { get; set; }
        public string Data { get; set; }
        public string Body { get; set; }
        public UUID Key => UUID.Parse(ID);

        public byte[] Bytes
        {
            get
            {
                if (Data is not null) return Convert.FromBase64String(Data);
                var notecard = new AssetNotecard { BodyText = Body ?? string.Empty };
                notecard.Encode();
                return notecard.AssetData;
            }
        }
    }
}
