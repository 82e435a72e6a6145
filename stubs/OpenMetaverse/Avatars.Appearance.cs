// Part of the stand-in for the OpenMetaverse library: the appearance the grid sends of an avatar in
// the client's region (its visual parameters, textures, versions and hover), when the avatar's
// appearance changes.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse.Primitives;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    [Flags]
    public enum AppearanceFlags : uint
    {
        None = 0
    }

    public partial class AvatarAppearanceEventArgs(Simulator simulator, UUID avatarID, bool isTrial,
        Primitive.TextureEntryFace defaultTexture, Primitive.TextureEntryFace[] faceTextures, List<byte> visualParams,
        byte appearanceVersion, int cofVersion, AppearanceFlags appearanceFlags, Vector3 appearanceHover) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public UUID AvatarID { get; } = avatarID;
        public bool IsTrial { get; } = isTrial;
        public Primitive.TextureEntryFace DefaultTexture { get; } = defaultTexture;
        public Primitive.TextureEntryFace[] FaceTextures { get; } = faceTextures;
        public List<byte> VisualParams { get; } = visualParams;
        public byte AppearanceVersion { get; } = appearanceVersion;
        public int COFVersion { get; } = cofVersion;
        public AppearanceFlags AppearanceFlags { get; } = appearanceFlags;
        public Vector3 AppearanceHover { get; } = appearanceHover;
    }

    public partial class AvatarManager
    {
        public event EventHandler<AvatarAppearanceEventArgs> AvatarAppearance;

        /// <summary>
        /// Tells the client the appearance of an agent in its region: the default texture is the
        /// white texture and each worn wearable's asset is the texture of the face of its type.
        /// </summary>
        internal void Appeared(WorldAgent agent)
        {
            Reply(() =>
            {
                if (Client.Network.CurrentSim is not { } simulator ||
                    !string.Equals(simulator.Name, agent.Region, StringComparison.OrdinalIgnoreCase)) return;
                var faces = new Primitive.TextureEntryFace[32];
                foreach (var item in agent.Wearing.Select(key => agent.Item(UUID.Parse(key)))
                             .Where(item => item is { Asset: not null } && (int)item.Wearable < faces.Length))
                    faces[(int)item.Wearable] = new Primitive.TextureEntryFace { TextureID = UUID.Parse(item.Asset) };
                AvatarAppearance?.Invoke(this, new AvatarAppearanceEventArgs(simulator, agent.Key, agent.Trial,
                    new Primitive.TextureEntryFace { TextureID = Primitive.TextureEntry.WHITE_TEXTURE }, faces,
                    [.. agent.VisualParams], 1, agent.Bakes, AppearanceFlags.None,
                    new Vector3(0f, 0f, agent.HoverHeight)));
            });
        }
    }
}

namespace OpenMetaverse
{
    public partial class Avatar
    {
        /// <summary>
        /// The avatar's profile and interests as the grid last told them.
        /// </summary>
        public AvatarProperties ProfileProperties;

        public Interests ProfileInterests;
    }
}
