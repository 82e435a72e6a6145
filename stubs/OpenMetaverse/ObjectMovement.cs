// Part of the stand-in for the OpenMetaverse library: the terse updates of what moves in a region.
using System;
using OpenMetaverse.Primitives;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial struct ObjectMovementUpdate
    {
        public uint LocalID;
        public bool Avatar;
        public Vector3 Position;
        public Vector3 Velocity;
        public Quaternion Rotation;
    }

    public partial class TerseObjectUpdateEventArgs(Simulator simulator, Primitive prim, ObjectMovementUpdate update)
        : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public Primitive Prim { get; } = prim;
        public ObjectMovementUpdate Update { get; } = update;
    }

    public partial class ObjectManager
    {
        public event EventHandler<TerseObjectUpdateEventArgs> TerseObjectUpdate;

        /// <summary>
        /// Tells the client that an avatar moved.
        /// </summary>
        internal void Moved(Simulator simulator, WorldAgent agent)
        {
            var avatar = agent.ToAvatar(simulator.Region);
            TerseObjectUpdate?.Invoke(this, new TerseObjectUpdateEventArgs(simulator, avatar,
                new ObjectMovementUpdate
                {
                    LocalID = avatar.LocalID, Avatar = true, Position = avatar.Position, Velocity = agent.Velocity,
                    Rotation = avatar.Rotation
                }));
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class WorldAgent
    {
        public AgentState State { get; set; }
    }
}
