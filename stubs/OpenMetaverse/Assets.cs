// Part of the stand-in for the OpenMetaverse library: assets, their encodings, and the asset
// manager that downloads them from the stand-in grid's asset store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using OpenMetaverse.Types;

namespace OpenMetaverse.Assets
{
    /// <summary>
    /// An asset's bytes; Decode reads them into the asset's fields, Encode writes the fields back.
    /// </summary>
    public abstract class Asset
    {
        public UUID AssetID { get; set; }
        public byte[] AssetData { get; set; } = Array.Empty<byte>();
        public bool Temporary { get; set; }
        public abstract AssetType AssetType { get; }

        public virtual void Encode()
        {
        }

        public virtual bool Decode()
        {
            return AssetData is not null;
        }
    }

    public class AssetTexture : Asset
    {
        public override AssetType AssetType => AssetType.Texture;
    }
}

namespace OpenMetaverse.Assets.AssetTypes
{
    /// <summary>
    /// A notecard: its body text and the inventory items embedded in it, in a text encoding.
    /// </summary>
    public class AssetNotecard : Asset
    {
        public string BodyText { get; set; } = string.Empty;
        public List<InventoryItem> EmbeddedItems { get; set; } = new();
        public override AssetType AssetType => AssetType.Notecard;

        public override void Encode()
        {
            var text = new StringBuilder("Linden text version 2\n{\nLLEmbeddedItems version 1\n{\n");
            text.Append($"count {EmbeddedItems.Count}\n");
            foreach (var item in EmbeddedItems)
                text.Append(
                    $"inv_item\t{item.UUID}\t{item.AssetUUID}\t{(int)item.AssetType}\t{(int)item.InventoryType}\t{item.Name}\n");
            var body = BodyText ?? string.Empty;
            text.Append($"}}\nText length {Encoding.UTF8.GetByteCount(body)}\n{body}}}\n");
            AssetData = Encoding.UTF8.GetBytes(text.ToString());
        }

        public override bool Decode()
        {
            if (AssetData is null) return false;
            var text = Encoding.UTF8.GetString(AssetData);
            var lines = text.Split('\n');
            if (lines.Length < 6 || lines[0] != "Linden text version 2") return false;
            var items = new List<InventoryItem>();
            var i = 4;
            if (!lines[i].StartsWith("count ") || !int.TryParse(lines[i][6..], out var count)) return false;
            for (++i; i < lines.Length && lines[i].StartsWith("inv_item\t"); ++i)
            {
                var parts = lines[i].Split('\t', 6);
                if (parts.Length != 6 || !UUID.TryParse(parts[1], out var itemID) ||
                    !UUID.TryParse(parts[2], out var assetID)) return false;
                items.Add(new InventoryItem(itemID)
                {
                    AssetUUID = assetID, AssetType = (AssetType)sbyte.Parse(parts[3], CultureInfo.InvariantCulture),
                    InventoryType = (InventoryType)sbyte.Parse(parts[4], CultureInfo.InvariantCulture),
                    Name = parts[5]
                });
            }

            var marker = text.IndexOf("\nText length ", StringComparison.Ordinal);
            if (items.Count != count || marker < 0) return false;
            var start = text.IndexOf('\n', marker + 1) + 1;
            var end = text.LastIndexOf('}');
            if (start <= 0 || end < start) return false;
            EmbeddedItems = items;
            BodyText = text[start..end];
            return true;
        }
    }

    /// <summary>
    /// A landmark: the region and the place in it.
    /// </summary>
    public class AssetLandmark : Asset
    {
        public UUID RegionID { get; set; }
        public Vector3 Position { get; set; }
        public override AssetType AssetType => AssetType.Landmark;

        public override void Encode()
        {
            AssetData = Encoding.UTF8.GetBytes(
                $"Landmark version 2\nregion_id {RegionID}\nlocal_pos {Position.X.ToString(CultureInfo.InvariantCulture)} {Position.Y.ToString(CultureInfo.InvariantCulture)} {Position.Z.ToString(CultureInfo.InvariantCulture)}\n");
        }

        public override bool Decode()
        {
            var lines = Encoding.UTF8.GetString(AssetData ?? Array.Empty<byte>()).Split('\n');
            if (lines.Length < 3 || !lines[1].StartsWith("region_id ") ||
                !UUID.TryParse(lines[1][10..], out var regionID)) return false;
            var at = lines[2].Split(' ').Skip(1).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            if (at.Length != 3) return false;
            RegionID = regionID;
            Position = new Vector3(at[0], at[1], at[2]);
            return true;
        }
    }

    public class AssetScriptText : Asset
    {
        public AssetScriptText()
        {
        }

        public AssetScriptText(UUID assetID, byte[] assetData)
        {
            AssetID = assetID;
            AssetData = assetData;
        }

        public string Source { get; set; }
        public override AssetType AssetType => AssetType.LSLText;

        public override void Encode()
        {
            AssetData = Encoding.UTF8.GetBytes(Source ?? string.Empty);
        }

        public override bool Decode()
        {
            Source = Utils.BytesToString(AssetData);
            return true;
        }
    }

    public class AssetScriptBinary : Asset
    {
        public override AssetType AssetType => AssetType.LSLBytecode;
    }

    public class AssetSound : Asset
    {
        public override AssetType AssetType => AssetType.Sound;
    }

    public class AssetMesh : Asset
    {
        public override AssetType AssetType => AssetType.Mesh;
    }

    public class AssetGesture : Asset
    {
        public override AssetType AssetType => AssetType.Gesture;
    }

    public class AssetClothing : Asset
    {
        public override AssetType AssetType => AssetType.Clothing;
    }

    public class AssetBodypart : Asset
    {
        public override AssetType AssetType => AssetType.Bodypart;
    }

    public class AssetCallingCard : Asset
    {
        public override AssetType AssetType => AssetType.CallingCard;
    }

    public class AssetAnimation : Asset
    {
        public override AssetType AssetType => AssetType.Animation;
    }
}

namespace OpenMetaverse
{
    public partial class AssetDownloadedEventArgs(UUID assetID, byte[] data) : EventArgs
    {
        public UUID AssetID { get; } = assetID;

        /// <summary>
        /// The asset's bytes; null when the store has no asset of that key and type.
        /// </summary>
        public byte[] Data { get; } = data;
    }

    public partial class AssetManager(GridClient client) : StandInManager(client)
    {
        public event EventHandler<AssetDownloadedEventArgs> AssetDownloaded;

        /// <summary>
        /// Downloads an asset from the grid's store.
        /// </summary>
        public void RequestAsset(UUID assetID, AssetType type, bool priority)
        {
            Reply(() =>
            {
                var asset = World.FindAsset(assetID);
                AssetDownloaded?.Invoke(this,
                    new AssetDownloadedEventArgs(assetID, asset is not null && asset.Type == type ? asset.Bytes : null));
            });
        }
    }

    public partial class GridClient
    {
        private AssetManager _assets;
        public AssetManager Assets => _assets ??= new AssetManager(this);
    }
}
