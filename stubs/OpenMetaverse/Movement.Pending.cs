// Part of the stand-in for the OpenMetaverse library: the agent's movement and camera.
// pending: owned by the movement commands' issue
namespace OpenMetaverse
{
    public partial class AgentManager
    {
        private AgentMovement _movement;
        public AgentMovement Movement => _movement ??= new AgentMovement();
    }

    public partial class AgentMovement
    {
        public AgentCamera Camera { get; } = new();

        public partial class AgentCamera
        {
            /// <summary>
            /// How far the agent sees, in metres.
            /// </summary>
            public float Far { get; set; } = 64f;
        }
    }
}
