using System;
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse;

namespace Corrade.Constants
{
    public static partial class RLV
    {
        /// <summary>
        ///     An attachment point under its RLV name.
        /// </summary>
        public sealed record RLVAttachment(string Name, AttachmentPoint AttachmentPoint);

        /// <summary>
        ///     A wearable type under its RLV name.
        /// </summary>
        public sealed record RLVWearable(string Name, WearableType WearableType);

        /// <summary>
        ///     The attachment points in the order RLV replies list them.
        /// </summary>
        public static readonly RLVAttachment[] RLVAttachments =
        [
            new("none", AttachmentPoint.Default), new("chest", AttachmentPoint.Chest),
            new("skull", AttachmentPoint.Head), new("left shoulder", AttachmentPoint.LeftShoulder),
            new("right shoulder", AttachmentPoint.RightShoulder), new("left hand", AttachmentPoint.LeftHand),
            new("right hand", AttachmentPoint.RightHand), new("left foot", AttachmentPoint.LeftFoot),
            new("right foot", AttachmentPoint.RightFoot), new("spine", AttachmentPoint.Back),
            new("pelvis", AttachmentPoint.Pelvis), new("mouth", AttachmentPoint.Mouth),
            new("chin", AttachmentPoint.Chin), new("left ear", AttachmentPoint.LeftEar),
            new("right ear", AttachmentPoint.RightEar), new("left eyeball", AttachmentPoint.LeftEye),
            new("right eyeball", AttachmentPoint.RightEye), new("nose", AttachmentPoint.Nose),
            new("r upper arm", AttachmentPoint.RightUpperArm), new("r forearm", AttachmentPoint.RightLowerArm),
            new("l upper arm", AttachmentPoint.LeftUpperArm), new("l forearm", AttachmentPoint.LeftLowerArm),
            new("right hip", AttachmentPoint.RightHip), new("r upper leg", AttachmentPoint.RightUpperLeg),
            new("r lower leg", AttachmentPoint.RightLowerLeg), new("left hip", AttachmentPoint.LeftHip),
            new("l upper leg", AttachmentPoint.LeftUpperLeg), new("l lower leg", AttachmentPoint.LeftLowerLeg),
            new("stomach", AttachmentPoint.Belly), new("left pec", AttachmentPoint.LeftPec),
            new("right pec", AttachmentPoint.RightPec), new("center 2", AttachmentPoint.HUDCenter2),
            new("top right", AttachmentPoint.HUDTopRight), new("top", AttachmentPoint.HUDTop),
            new("top left", AttachmentPoint.HUDTopLeft), new("center", AttachmentPoint.HUDCenter),
            new("bottom left", AttachmentPoint.HUDBottomLeft), new("bottom", AttachmentPoint.HUDBottom),
            new("bottom right", AttachmentPoint.HUDBottomRight), new("neck", AttachmentPoint.Neck),
            new("avatar center", AttachmentPoint.AvatarCenter)
        ];

        public static readonly IDictionary<string, RLVAttachment> RLVAttachmentsByName =
            RLVAttachments.ToDictionary(attachment => attachment.Name, StringComparer.OrdinalIgnoreCase);

        public static readonly AttachmentPoint[] RLVAttachmentPoints =
            RLVAttachments.Select(attachment => attachment.AttachmentPoint).ToArray();

        public static readonly int RLVAttachmentsCount = RLVAttachments.Length;

        /// <summary>
        ///     The wearable types in the order RLV replies list them.
        /// </summary>
        public static readonly RLVWearable[] RLVWearables =
        [
            new("gloves", WearableType.Gloves), new("jacket", WearableType.Jacket), new("pants", WearableType.Pants),
            new("shirt", WearableType.Shirt), new("shoes", WearableType.Shoes), new("skirt", WearableType.Skirt),
            new("socks", WearableType.Socks), new("underpants", WearableType.Underpants),
            new("undershirt", WearableType.Undershirt), new("skin", WearableType.Skin), new("eyes", WearableType.Eyes),
            new("hair", WearableType.Hair), new("shape", WearableType.Shape), new("alpha", WearableType.Alpha),
            new("tattoo", WearableType.Tattoo), new("physics", WearableType.Physics)
        ];

        public static readonly IDictionary<string, RLVWearable> RLVWearablesByName =
            RLVWearables.ToDictionary(wearable => wearable.Name, StringComparer.OrdinalIgnoreCase);

        public static readonly WearableType[] RLVWearableTypes =
            RLVWearables.Select(wearable => wearable.WearableType).ToArray();

        public static readonly int RLVWearablesCount = RLVWearables.Length;
    }
}
