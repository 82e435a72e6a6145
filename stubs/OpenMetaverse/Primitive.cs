// Part of the stand-in for the OpenMetaverse library: objects in a region.
namespace OpenMetaverse.Primitives
{
    public partial class Primitive
    {
        public UUID ID;
        public uint LocalID;
        public uint ParentID;
        public ulong RegionHandle;
        public UUID OwnerID;
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
    }
}
