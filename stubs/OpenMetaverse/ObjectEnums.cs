// Part of the stand-in for the OpenMetaverse library: the enums of objects (their flags, sale
// terms and physics shapes), read and written by name.
using System;

namespace OpenMetaverse
{
    [Flags]
    public enum PrimFlags : uint
    {
        None = 0,
        Physics = 1 << 0,
        CreateSelected = 1 << 1,
        ObjectModify = 1 << 2,
        ObjectCopy = 1 << 3,
        ObjectAnyOwner = 1 << 4,
        ObjectYouOwner = 1 << 5,
        Scripted = 1 << 6,
        Touch = 1 << 7,
        ObjectMove = 1 << 8,
        Money = 1 << 9,
        Phantom = 1 << 10,
        InventoryEmpty = 1 << 11,
        ObjectGroupOwned = 1 << 18,
        ObjectOwnerModify = 1 << 28,
        Temporary = 1 << 30,
        CastShadows = 1u << 31
    }

    public enum SaleType : byte
    {
        Not = 0,
        Original = 1,
        Copy = 2,
        Contents = 3
    }

    public enum PhysicsShapeType : byte
    {
        Prim = 0,
        None = 1,
        ConvexHull = 2
    }
}
