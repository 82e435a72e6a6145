// Part of the stand-in for the OpenMetaverse library: the map image of each region of the stand-in
// grid's world, its land seen from above, kept in the asset store as a JPEG 2000 texture.
using System;
using OpenMetaverse.Types;
using SkiaSharp;

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        /// <summary>
        /// The key of the region's map image, drawn from its terrain and stored on first asking.
        /// </summary>
        public UUID MapImage(WorldRegion region)
        {
            lock (region)
            {
                if (region.MapImageID != UUID.Zero) return region.MapImageID;
                using var bitmap = new SKBitmap(256, 256);
                for (var row = 0; row < 256; ++row)
                for (var x = 0; x < 256; ++x)
                {
                    var height = region.TerrainHeight(x, 255 - row);
                    var shade = (byte)Math.Clamp(height * 4, 0, 255);
                    bitmap.SetPixel(x, row, height < region.Terrain.WaterHeight
                        ? new SKColor(0, 0, (byte)(128 + shade / 2))
                        : new SKColor(shade, (byte)Math.Min(255, shade + 32), shade));
                }

                return region.MapImageID = StoreAsset(AssetType.Texture, CoreJ2K.Util.J2K.ToBytes(bitmap));
            }
        }
    }

    public partial class WorldRegion
    {
        internal UUID MapImageID;
    }
}
