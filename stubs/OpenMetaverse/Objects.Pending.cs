// Part of the stand-in for the OpenMetaverse library: the objects of the regions and the terse
// updates of what moves in them.
// pending: owned by issue 8 (objects and primitives)
using System;
using System.Linq;
using OpenMetaverse.Primitives;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class GridClient
    {
        private ObjectManager _objects;
        public ObjectManager Objects => _objects ??= new ObjectManager(this);
    }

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

    public partial class ObjectManager(GridClient client) : StandInManager(client)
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

    public partial class Simulator
    {
        /// <summary>
        /// The objects in the region by local key.
        /// </summary>
        public LockingDictionary<uint, Primitive> ObjectsPrimitives
        {
            get
            {
                var primitives = new LockingDictionary<uint, Primitive>();
                if (Client.Network.Grid?.World is not { } world) return primitives;
                lock (world)
                    foreach (var entry in world.Objects.Where(entry =>
                                 string.Equals(entry.Region, Name, StringComparison.OrdinalIgnoreCase)))
                        primitives[entry.LocalID] = new Primitive
                        {
                            ID = entry.Key, LocalID = entry.LocalID, RegionHandle = Handle, Position = entry.Position,
                            Rotation = Quaternion.Identity,
                            OwnerID = entry.Owner is null ? UUID.Zero : UUID.Parse(entry.Owner)
                        };
                return primitives;
            }
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        public System.Collections.Generic.List<WorldObject> Objects { get; set; } = new();

        public WorldObject FindObject(string region, UUID id)
        {
            lock (this)
                return Objects.FirstOrDefault(entry => entry.Key == id &&
                                                      string.Equals(entry.Region, region,
                                                          StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// An object standing in a region.
    /// </summary>
    public class WorldObject
    {
        public string ID { get; set; }
        public uint LocalID { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
        public string Region { get; set; }
        public float[] At { get; set; }
        public UUID Key => UUID.Parse(ID);
        public Vector3 Position => At is { Length: 3 } ? new Vector3(At[0], At[1], At[2]) : new Vector3(128, 128, 25);
    }
}
