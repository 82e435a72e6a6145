// Part of the stand-in for the OpenMetaverse library: the agent's camera and away state, sent to
// the stand-in grid with each agent update.
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class AgentMovement
    {
        partial void Sent(WorldAgent agent)
        {
            agent.Away = Away;
            agent.Camera = new AgentCamera
            {
                Position = Camera.Position, AtAxis = Camera.AtAxis, LeftAxis = Camera.LeftAxis, UpAxis = Camera.UpAxis,
                Far = Camera.Far
            };
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class WorldAgent
    {
        public bool Away { get; set; }
        public AgentCamera Camera { get; set; }
    }
}
