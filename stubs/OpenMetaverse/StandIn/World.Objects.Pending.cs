// Part of the stand-in for the OpenMetaverse library: the objects standing in the regions of the
// stand-in grid's world.
// pending: owned by issue 8
using System.Collections.Generic;

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        public List<WorldObject> Objects { get; set; } = new();
    }

    public partial class WorldObject
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
        public string Group { get; set; }
        public string Region { get; set; }
        public float[] At { get; set; }
        public UUID Key => UUID.Parse(ID);
        public UUID OwnerKey => Owner is null ? UUID.Zero : UUID.Parse(Owner);
        public UUID GroupKey => Group is null ? UUID.Zero : UUID.Parse(Group);

        public Vector3 Position
        {
            get => At is { Length: 3 } ? new Vector3(At[0], At[1], At[2]) : Vector3.Zero;
            set => At = [value.X, value.Y, value.Z];
        }
    }
}
