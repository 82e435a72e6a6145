// Part of the stand-in for the OpenMetaverse library: the enums of objects, parcels, groups and assets, read and written by name.
using System;

namespace OpenMetaverse
{
    public enum FolderType : sbyte
    {
        Trash = 14
    }

    [Flags]
    public enum ParcelFlags : uint
    {
        CreateObjects = 1 << 0,
        CreateGroupObjects = 1 << 1,
        ForSale = 1 << 2
    }

    public enum ParcelStatus : sbyte
    {
        None = -1, Leased, LeasePending, Abandoned
    }

    [Flags]
    public enum GroupPowers : ulong
    {
        Invite = 1UL << 0, Eject = 1UL << 1, RemoveMember = 1UL << 2, GroupBanAccess = 1UL << 3,
        CreateRole = 1UL << 4, DeleteRole = 1UL << 5, ChangeActions = 1UL << 6,
        AssignMember = 1UL << 7, AssignMemberLimited = 1UL << 8,
        LandDeed = 1UL << 9, LandDivideJoin = 1UL << 10, LandGardening = 1UL << 11,
        LandManageAllowed = 1UL << 12, LandManageBanned = 1UL << 13,
        AllowRez = 1UL << 14, ReturnGroupOwned = 1UL << 15, ReturnGroupSet = 1UL << 16, ReturnNonGroup = 1UL << 17,
        SendNotices = 1UL << 18, StartProposal = 1UL << 19, JoinChat = 1UL << 20,
        Accountable = 1UL << 21, ModerateChat = 1UL << 22
    }

    /// <summary>Attachment slots, as the ATTACH_* constants of the grid's scripting language number them.</summary>
    public enum AttachmentPoint : byte
    {
        Default, Chest, Head, LeftShoulder, RightShoulder, LeftHand, RightHand, LeftFoot, RightFoot, Back,
        Pelvis, Mouth, Chin, LeftEar, RightEar, LeftEye, RightEye, Nose, RightUpperArm, RightLowerArm,
        LeftUpperArm, LeftLowerArm, RightHip, RightUpperLeg, RightLowerLeg, LeftHip, LeftUpperLeg, LeftLowerLeg,
        Belly, LeftPec, RightPec, HUDCenter2, HUDTopRight, HUDTop, HUDTopLeft, HUDCenter, HUDBottomLeft,
        HUDBottom, HUDBottomRight, Neck, AvatarCenter, LeftRingFinger, RightRingFinger, TailBase, TailTip,
        LeftWing, RightWing, Jaw, AltLeftEar, AltRightEar, AltLeftEye, AltRightEye, Tongue, Groin,
        LeftHindFoot, RightHindFoot
    }

    public enum Tree : byte
    {
        Pine1, Oak, TropicalBush1, Palm1, Dogwood, TropicalBush2, Palm2, Cypress1, Cypress2, Pine2, Plumeria,
        WinterPine1, WinterAspen, WinterPine2, Eucalyptus, Fern, Eelgrass, SeaSword, BeachGrass1, Kelp1, Kelp2
    }

    /// <summary>Object kinds of an object update.</summary>
    public enum PCode : byte
    {
        Primitive = 9, Avatar = 47, Grass = 95, NewTree = 111, ParticleSystem = 143, Tree = 255
    }

    public enum Material : byte
    {
        Stone, Metal, Glass, Wood, Flesh, Plastic, Rubber, Light
    }

    public enum ProfileCurve : byte
    {
        Circle, Square, IsoTriangle, EqualTriangle, RightTriangle, HalfCircle
    }

    public enum PathCurve : byte
    {
        Line = 16, Circle = 32, Circle2 = 48, Test = 64, Flexible = 128
    }

    public enum HoleType : byte
    {
        Same = 0, Circle = 16, Square = 32, Triangle = 48
    }

    public enum SculptType : byte
    {
        None, Sphere, Torus, Plane, Cylinder, Mesh, Invert = 64, Mirror = 128
    }

    /// <summary>Bump maps, as the PRIM_BUMP_* constants of the grid's scripting language number them.</summary>
    public enum Bumpiness : byte
    {
        None, Bright, Dark, Wood, Bark, Bricks, Checker, Concrete, Tile, Stone, Disks, Gravel, Blobs, Siding,
        LargeTile, Stucco, Suction, Weave
    }

    public enum Shininess : byte
    {
        None, Low, Medium, High
    }

    public enum MappingType : byte
    {
        Default, Planar
    }
}

namespace OpenMetaverse.Types
{
    public enum AssetType : sbyte
    {
        Unknown = -1, Texture = 0, Sound = 1, CallingCard = 2, Landmark = 3, Clothing = 5, Object = 6, Notecard = 7,
        LSLText = 10, LSLBytecode = 11, Bodypart = 13, SoundWAV = 17, Animation = 20, Gesture = 21, Mesh = 49
    }

    public static partial class Utils
    {
        /// <summary>The grid's short name of an asset type.</summary>
        public static string AssetTypeToString(AssetType type) => type switch
        {
            AssetType.CallingCard => "callcard",
            AssetType.LSLBytecode => "lslbyte",
            AssetType.Animation => "animatn",
            AssetType.SoundWAV => "snd_wav",
            _ => type.ToString().ToLowerInvariant()
        };

        /// <summary>The grid's short name of a folder type.</summary>
        public static string FolderTypeToString(FolderType type) => type.ToString().ToLowerInvariant();
    }
}
