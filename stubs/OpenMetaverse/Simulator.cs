// Part of the stand-in for the OpenMetaverse library: a region the client is connected to.
using System;
using OpenMetaverse.StandIn;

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
        public SimStats Stats { get; } = new();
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
        }
    }
}
