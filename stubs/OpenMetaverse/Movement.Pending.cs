// Part of the stand-in for the OpenMetaverse library: the agent's movement controls, sent to the
// stand-in grid with each agent update.
// pending: owned by issue 9 (movement)
using System;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    [Flags]
    public enum AgentState : byte
    {
        None = 0,
        Walking = 1,
        Running = 2,
        Sitting = 4,
        Flying = 8,
        Typing = 16,
        Editing = 32
    }

    public partial class AgentManager
    {
        private AgentMovement _movement;
        public AgentMovement Movement => _movement ??= new AgentMovement(_client);
    }

    public partial class AgentMovement
    {
        private readonly GridClient _client;

        internal AgentMovement(GridClient client)
        {
            _client = client;
        }

        public AgentState State;
        public bool Mouselook { get; set; }
        public bool MLButtonDown { get; set; }
        public bool MLButtonUp { get; set; }
        public bool FinishAnim { get; set; }
        public Quaternion BodyRotation { get; set; } = Quaternion.Identity;

        /// <summary>
        /// Turns the body to face a point of the region.
        /// </summary>
        public void TurnToward(Vector3 target)
        {
            var at = target - _client.Self.SimPosition;
            BodyRotation = Quaternion.CreateFromAxisAngle(new Vector3(0, 0, 1), MathF.Atan2(at.Y, at.X));
        }

        /// <summary>
        /// Sends the agent's state, rotation and camera to the region, which keeps them.
        /// </summary>
        public void SendUpdate(bool reliable)
        {
            if (!_client.Network.Connected) return;
            var agent = _client.Network.Agent;
            lock (_client.Network.Grid.World)
            {
                agent.State = State;
                agent.Rotation = BodyRotation;
                Sent(agent);
            }
        }

        partial void Sent(WorldAgent agent);
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class WorldAgent
    {
        public AgentState State { get; set; }
        public Quaternion Rotation { get; set; } = Quaternion.Identity;
    }
}
