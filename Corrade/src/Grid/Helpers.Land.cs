using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Helpers
{
    /// <summary>
    /// The grid-wide position of a position in the region.
    /// </summary>
    public static Vector3d GlobalPosition(Simulator simulator, Vector3 position)
    {
        return new Vector3d((simulator.Handle >> 32) + (double)position.X,
            (simulator.Handle & 0xFFFFFFFF) + (double)position.Y, position.Z);
    }

    /// <summary>
    /// Whether the position lies, seen from above, within the parcel's bounding box.
    /// </summary>
    public static bool IsVectorInParcel(Vector3 position, Parcel parcel)
    {
        return position.X >= parcel.AABBMin.X && position.X < parcel.AABBMax.X &&
               position.Y >= parcel.AABBMin.Y && position.Y < parcel.AABBMax.Y;
    }
}
