// Part of the stand-in for the OpenMetaverse library: the clients logged in to the stand-in grid,
// so that a happening reaches the agent it is for.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using OpenMetaverse.StandIn;

namespace OpenMetaverse.StandIn
{
    public partial class StandInGrid
    {
        private readonly ConcurrentDictionary<UUID, GridClient> _clients = new();

        internal void Connect(WorldAgent agent, GridClient client)
        {
            _clients[agent.Key] = client;
        }

        /// <summary>
        /// The client logged in as the agent, while it stays connected.
        /// </summary>
        internal bool TryGetClient(UUID agent, out GridClient client)
        {
            return _clients.TryGetValue(agent, out client) && client.Network.Connected &&
                   client.Network.Agent?.Key == agent;
        }

        /// <summary>
        /// The agent a happening's field names, by key or by "First Last".
        /// </summary>
        internal WorldAgent AgentOf(IDictionary<string, string> form, string field)
        {
            if (!form.TryGetValue(field, out var value)) throw new ArgumentException($"No {field} given.");
            var names = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return (UUID.TryParse(value, out var key) ? World.FindAgent(key)
                       : names.Length == 2 ? World.FindAgent(names[0], names[1]) : null)
                   ?? throw new ArgumentException($"No agent {value} in the world.");
        }
    }
}

namespace OpenMetaverse
{
    public partial class NetworkManager
    {
        /// <summary>
        /// The login URI of the grid the client last logged in to.
        /// </summary>
        public string LoginURI { get; private set; }

        private void Joined(StandInGrid grid, WorldAgent agent, LoginParams loginParams)
        {
            LoginURI = loginParams.URI;
            grid.Connect(agent, _client);
        }
    }
}
