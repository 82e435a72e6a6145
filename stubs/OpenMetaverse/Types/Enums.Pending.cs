// Part of the stand-in for the OpenMetaverse library: the inventory and appearance enums.
// pending: owned by scriptserializer (the OpenMetaverse enums)
namespace OpenMetaverse.Types
{
    public enum AssetType : sbyte
    {
        Unknown = -1,
        Texture = 0,
        Sound = 1,
        CallingCard = 2,
        Landmark = 3,
        Clothing = 5,
        Object = 6,
        Notecard = 7,
        Folder = 8,
        LSLText = 10,
        LSLBytecode = 11,
        TextureTGA = 12,
        Bodypart = 13,
        SoundWAV = 17,
        ImageTGA = 18,
        ImageJPEG = 19,
        Animation = 20,
        Gesture = 21,
        Simstate = 22,
        Link = 24,
        LinkFolder = 25,
        Mesh = 49
    }

    public enum InventoryType : sbyte
    {
        Unknown = -1,
        Texture = 0,
        Sound = 1,
        CallingCard = 2,
        Landmark = 3,
        Object = 6,
        Notecard = 7,
        Folder = 8,
        RootCategory = 9,
        LSL = 10,
        Snapshot = 15,
        Attachment = 17,
        Wearable = 18,
        Animation = 19,
        Gesture = 20,
        Mesh = 22
    }
}

namespace OpenMetaverse
{
    public enum FolderType : sbyte
    {
        None = -1,
        Texture = 0,
        Sound = 1,
        CallingCard = 2,
        Landmark = 3,
        Clothing = 5,
        Object = 6,
        Notecard = 7,
        Root = 8,
        LSLText = 10,
        BodyPart = 13,
        Trash = 14,
        Snapshot = 15,
        LostAndFound = 16,
        Animation = 20,
        Gesture = 21,
        Favorites = 23,
        CurrentOutfit = 46,
        Outfit = 47,
        MyOutfits = 48,
        Mesh = 49
    }

    public enum WearableType : byte
    {
        Shape = 0,
        Skin,
        Hair,
        Eyes,
        Shirt,
        Pants,
        Shoes,
        Socks,
        Jacket,
        Gloves,
        Undershirt,
        Underpants,
        Skirt,
        Alpha,
        Tattoo,
        Physics,
        Universal,
        Invalid = 255
    }

    public enum AttachmentPoint : byte
    {
        Default = 0,
        Chest,
        Skull,
        LeftShoulder,
        RightShoulder,
        LeftHand,
        RightHand,
        LeftFoot,
        RightFoot,
        Spine,
        Pelvis,
        Mouth,
        Chin,
        LeftEar,
        RightEar,
        LeftEyeball,
        RightEyeball,
        Nose,
        RightUpperArm,
        RightForearm,
        LeftUpperArm,
        LeftForearm,
        RightHip,
        RightUpperLeg,
        RightLowerLeg,
        LeftHip,
        LeftUpperLeg,
        LeftLowerLeg,
        Stomach,
        LeftPec,
        RightPec,
        HUDCenter2,
        HUDTopRight,
        HUDTop,
        HUDTopLeft,
        HUDCenter,
        HUDBottomLeft,
        HUDBottom,
        HUDBottomRight,
        Neck,
        Root
    }
}
