// Part of the stand-in for the OpenMetaverse library: the estate of a region, and the messages
// sent to everyone in a region or an estate.
// pending: owned by issue 10 (parcels/regions)
using System;
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class GridClient
    {
        private EstateTools _estate;
        public EstateTools Estate => _estate ??= new EstateTools(this);
    }

    public partial class Simulator
    {
        public UUID SimOwner => Region.Owner is null ? UUID.Zero : UUID.Parse(Region.Owner);
        public bool IsEstateManager => Region.Managers.Contains(Client.Self.AgentID.ToString());
    }

    public partial class EstateTools(GridClient client) : StandInManager(client)
    {
        /// <summary>
        /// Sends a message to every other agent in the agent's region.
        /// </summary>
        public void SimulatorMessage(string message)
        {
            Send(message, region => region.Name == Agent.Region);
        }

        /// <summary>
        /// Sends a message to every other agent in the regions of the agent's estate owner.
        /// </summary>
        public void EstateMessage(string message)
        {
            var owner = World?.FindRegion(Agent.Region)?.Owner;
            Send(message, region => region.Owner == owner);
        }

        private void Send(string message, Func<WorldRegion, bool> inEstate)
        {
            if (!Client.Network.Connected) return;
            lock (World)
                foreach (var agent in World.Agents.Where(agent => agent.Key != Agent.Key && World.IsOnline(agent) &&
                                                                  World.FindRegion(agent.Region) is { } region &&
                                                                  inEstate(region)))
                    World.Deliver(new WorldMessage
                    {
                        From = Agent.Key, FromName = Client.Self.Name, To = agent.Key, Message = message,
                        Dialog = InstantMessageDialog.MessageBox, Time = DateTime.UtcNow
                    });
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class WorldRegion
    {
        public string Owner { get; set; }
        public List<string> Managers { get; set; } = new();
    }
}
