// Part of the stand-in for the OpenMetaverse library: a region the client is connected to.
using System;
using System.Linq;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class Simulator
    {
        internal Simulator(GridClient client, WorldRegion region)
        {
            Client = client;
            Region = region;
        }

        internal GridClient Client { get; }
        internal WorldRegion Region { get; }
        public string Name => Region.Name;
        public UUID ID => Region.Key;
        public UUID RegionID => Region.Key;
        public ulong Handle => Region.Handle;

        /// <summary>
        /// The region's statistics, counted from the world: child agents are those in the regions around.
        /// </summary>
        public SimStats Stats
        {
            get
            {
                var world = Client.Network.Grid.World;
                lock (world)
                    return new SimStats
                    {
                        Agents = world.AgentsIn(Name).Count(), Objects = Region.Objects.Count,
                        ChildAgents = world.Regions.Where(r => r != Region && Math.Abs((int)r.X - (int)Region.X) <= 1 &&
                            Math.Abs((int)r.Y - (int)Region.Y) <= 1).Sum(r => world.AgentsIn(r.Name).Count()),
                        ScriptedObjects = Region.Objects.Count(o => o.Inventory.Any(i => i.Type == AssetType.LSLText)),
                        ActiveScripts = Region.Objects.Sum(o => o.Inventory.Count(i => i.Type == AssetType.LSLText && i.Running))
                    };
            }
        }
        public CapsClient Caps { get; } = new();

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The region's capabilities; its event queue runs while the agent is connected.
        /// </summary>
        public class CapsClient
        {
            public bool IsEventQueueRunning { get; internal set; }
        }

        public class SimStats
        {
            /// <summary>
            /// Milliseconds since the region last answered; the stand-in grid answers at once.
            /// </summary>
            public int LastLag;

            /// <summary>
            /// The avatars, objects and scripts the region counts.
            /// </summary>
            public int Agents, ChildAgents, Objects, ScriptedObjects, ActiveScripts;
        }
    }
}
