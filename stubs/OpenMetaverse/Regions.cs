// Part of the stand-in for the OpenMetaverse library: finding a region's handle from its key.
using System;

namespace OpenMetaverse
{
    public partial class RegionHandleReplyEventArgs(UUID regionID, ulong regionHandle) : EventArgs
    {
        public UUID RegionID { get; } = regionID;
        public ulong RegionHandle { get; } = regionHandle;
    }

    public partial class GridManager
    {
        public event EventHandler<RegionHandleReplyEventArgs> RegionHandleReply;

        /// <summary>
        /// Answered only for a region of the world.
        /// </summary>
        public void RequestRegionHandle(UUID regionID)
        {
            Reply(() =>
            {
                if (World.FindRegion(regionID) is { } region)
                    RegionHandleReply?.Invoke(this, new RegionHandleReplyEventArgs(region.Key, region.Handle));
            });
        }
    }
}

namespace OpenMetaverse
{
    public static partial class Helpers
    {
        /// <summary>
        /// The handle of the region holding a global position, and the position within it.
        /// </summary>
        public static ulong GlobalPosToRegionHandle(float globalX, float globalY, out float localX, out float localY)
        {
            var x = (uint)globalX / 256 * 256;
            var y = (uint)globalY / 256 * 256;
            localX = globalX - x;
            localY = globalY - y;
            return ((ulong)x << 32) | y;
        }
    }
}
