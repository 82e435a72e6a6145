// Part of the stand-in for the OpenMetaverse library: the agent's camera and away state, sent to
// the stand-in grid with each agent update.
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class AgentCamera
    {
        public Vector3 Position { get; set; }
        public Vector3 AtAxis { get; set; } = new(1, 0, 0);
        public Vector3 LeftAxis { get; set; } = new(0, 1, 0);
        public Vector3 UpAxis { get; set; } = new(0, 0, 1);
        public float Far { get; set; } = 128;
    }

    public partial class AgentMovement
    {
        public AgentCamera Camera { get; } = new();
        public bool Away { get; set; }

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
