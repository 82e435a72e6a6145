// Part of the stand-in for the OpenMetaverse library: the agent's active group, balance and place
// on the grid.
// pending: owned by issue 6 (ActiveGroup, ActivateGroup), issue 9 (GlobalPosition) and the economy
// commands (Balance)
using System.Linq;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class AgentManager
    {
        public UUID ActiveGroup => Agent?.ActiveGroup is { } group ? UUID.Parse(group) : UUID.Zero;
        public int Balance => Agent?.Balance ?? 0;

        public Vector3d GlobalPosition => _client.Network.CurrentSim is { } simulator
            ? (Vector3d)(simulator.Region.GlobalOrigin + SimPosition)
            : Vector3d.Zero;
    }

    public partial class GroupManager
    {
        /// <summary>
        /// Makes a group the agent is in (or none) its active group.
        /// </summary>
        public void ActivateGroup(UUID groupID)
        {
            if (!Client.Network.Connected) return;
            lock (World)
                if (groupID == UUID.Zero || World.FindGroup(groupID)?.Member(Agent.Key) is not null)
                    Agent.ActiveGroup = groupID == UUID.Zero ? null : groupID.ToString();
        }
    }

    public partial class Simulator
    {
        /// <summary>
        /// Where the avatars in the region stand.
        /// </summary>
        public LockingDictionary<UUID, Vector3> AvatarPositions
        {
            get
            {
                var positions = new LockingDictionary<UUID, Vector3>();
                lock (World)
                    foreach (var agent in World.Agents.Where(agent => World.IsOnline(agent) && agent.Region == Name))
                        positions[agent.Key] = agent.Position;
                return positions;
            }
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class WorldAgent
    {
        public string ActiveGroup { get; set; }
        public int Balance { get; set; }
    }
}
