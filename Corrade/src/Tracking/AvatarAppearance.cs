using System.Collections.Generic;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Tracking
{
    /// <summary>
    /// The latest appearance the grid sent of an avatar, with the region it was seen in.
    /// </summary>
    public class AvatarAppearance
    {
        public UUID AgentID { get; set; }
        public bool Trial { get; set; }
        public Primitive.TextureEntryFace Texture { get; set; }
        public Primitive.TextureEntryFace[] Face { get; set; }
        public List<byte> VisualParams { get; set; }
        public int Version { get; set; }
        public int COF { get; set; }
        public AppearanceFlags Flags { get; set; }
        public Vector3 HoverHeight { get; set; }
        public Simulator Region { get; set; }
    }
}
