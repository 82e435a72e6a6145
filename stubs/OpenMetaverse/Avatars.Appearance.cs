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

    /// <summary>
    /// The full appearance: the visual parameters, the textures and the trial flag besides the
    /// versions and hover.
    /// </summary>
    public partial class AvatarAppearanceEventArgs
    {
        public AvatarAppearanceEventArgs(Simulator simulator, UUID avatarID, bool isTrial,
            Primitive.TextureEntryFace defaultTexture, Primitive.TextureEntryFace[] faceTextures,
            List<byte> visualParams, int appearanceVersion, int cofVersion, AppearanceFlags appearanceFlags,
            Vector3 appearanceHover) : this(simulator, avatarID, appearanceVersion, cofVersion, appearanceHover)
        {
            IsTrial = isTrial;
            DefaultTexture = defaultTexture;
            FaceTextures = faceTextures;
            VisualParams = visualParams;
            AppearanceFlags = appearanceFlags;
        }

        public bool IsTrial { get; }
        public Primitive.TextureEntryFace DefaultTexture { get; }
        public Primitive.TextureEntryFace[] FaceTextures { get; }
        public List<byte> VisualParams { get; }
        public AppearanceFlags AppearanceFlags { get; }
    }

    public partial class AvatarManager
    {
        /// <summary>
        /// Tells the client the appearance of an agent in its region: the default texture is the
        /// white texture and each worn wearable's asset is the texture of the face of its type.
        /// </summary>
        internal void ShowAppearance(WorldAgent agent)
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
                    [.. agent.VisualParams], 0, agent.Bakes, AppearanceFlags.None,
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
