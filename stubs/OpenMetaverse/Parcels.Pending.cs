// Part of the stand-in for the OpenMetaverse library: a parcel of land in a region.
// pending: owned by issue 10 (parcels/regions)
namespace OpenMetaverse
{
    public partial class Parcel
    {
        public int LocalID;
        public string Name;
        public UUID SnapshotID;
    }
}
