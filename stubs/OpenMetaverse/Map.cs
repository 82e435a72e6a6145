// Part of the stand-in for the OpenMetaverse library: the grid map's items, read from the stand-in
// grid's world.
using System.Collections.Generic;
using System.Linq;

namespace OpenMetaverse
{
    public enum GridItemType : uint
    {
        AgentLocations = 6
    }

    public enum GridLayerType : uint
    {
        Objects = 0
    }

    public abstract partial class MapItem
    {
        public ulong RegionHandle;
        public uint LocalX;
        public uint LocalY;
    }

    /// <summary>
    /// The avatars the map shows on one 16 metre square of a region.
    /// </summary>
    public partial class MapAgentLocation : MapItem
    {
        public int AvatarCount;
        public string Identifier;
    }

    public partial class GridManager
    {
        /// <summary>
        /// The map items of a kind in the region with the handle; empty while logged out.
        /// </summary>
        public List<MapItem> MapItems(ulong regionHandle, GridItemType item, GridLayerType layer, int timeoutMS)
        {
            if (!Client.Network.Connected || item != GridItemType.AgentLocations) return new List<MapItem>();
            lock (World)
            {
                var region = World.Regions.FirstOrDefault(region => region.Handle == regionHandle);
                if (region is null) return new List<MapItem>();
                return World.Agents
                    .Where(agent => World.IsOnline(agent) && agent.Region == region.Name)
                    .GroupBy(agent => ((uint)agent.Position.X / 16 * 16 + 8, (uint)agent.Position.Y / 16 * 16 + 8))
                    .Select(square => (MapItem)new MapAgentLocation
                    {
                        RegionHandle = regionHandle, LocalX = square.Key.Item1, LocalY = square.Key.Item2,
                        AvatarCount = square.Count()
                    }).ToList();
            }
        }
    }
}
