// Part of the stand-in for the OpenMetaverse library: the objects (primitives) of a region as the
// client sees them, with the data blocks they carry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace OpenMetaverse.Primitives
{
    public partial class Primitive
    {
        public Primitive()
        {
        }

        /// <summary>
        /// A copy of another primitive; the data blocks are copied too, so changing the copy leaves
        /// the original as it was.
        /// </summary>
        public Primitive(Primitive other)
        {
            foreach (var field in typeof(Primitive).GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                              BindingFlags.NonPublic))
                field.SetValue(this, field.GetValue(other) is ICloneable block ? block.Clone() : field.GetValue(other));
        }

        public Vector3 Scale;
        public PrimFlags Flags;
        public ConstructionData PrimData;

        /// <summary>
        /// The object's name, owner, permissions and sale terms; null until the grid has sent them.
        /// </summary>
        public ObjectProperties Properties;

        public TextureEntry Textures = new(TextureEntry.WHITE_TEXTURE);
        public PhysicsProperties PhysicsProps = new();
        public ParticleSystem ParticleSys = new();
        public LightData Light { get; set; }
        public FlexibleData Flexible { get; set; }
        public SculptData Sculpt { get; set; }

        public override string ToString()
        {
            return Properties?.Name ?? ID.ToString();
        }

        /// <summary>
        /// A data block of a primitive, copied field by field.
        /// </summary>
        public abstract class Block : ICloneable
        {
            public object Clone()
            {
                return MemberwiseClone();
            }
        }

        public partial class ObjectProperties : Block
        {
            public UUID ObjectID;
            public UUID CreatorID;
            public UUID OwnerID;
            public UUID GroupID;
            public UUID LastOwnerID;
            public DateTime CreationDate;
            public Permissions Permissions;
            public int SalePrice;
            public SaleType SaleType;
            public string Name;
            public string Description;
            public string TouchName;
            public string SitName;
        }

        /// <summary>
        /// The shape of a primitive: its kind, material, profile and path.
        /// </summary>
        public partial struct ConstructionData
        {
            public PCode PCode;
            public Material Material;
            public byte State;
            public AttachmentPoint AttachmentPoint;
            public ProfileCurve ProfileCurve;
            public HoleType ProfileHole;
            public PathCurve PathCurve;
            public float PathBegin;
            public float PathEnd;
            public float PathRadiusOffset;
            public float PathSkew;
            public float PathScaleX;
            public float PathScaleY;
            public float PathShearX;
            public float PathShearY;
            public float PathTaperX;
            public float PathTaperY;
            public float PathTwist;
            public float PathTwistBegin;
            public float PathRevolutions;
            public float ProfileBegin;
            public float ProfileEnd;
            public float ProfileHollow;
        }

        public partial class LightData : Block
        {
            public Color4 Color = new(1f, 1f, 1f, 1f);
            public float Intensity;
            public float Radius = 10f;
            public float Cutoff;
            public float Falloff = 0.75f;
        }

        public partial class FlexibleData : Block
        {
            public int Softness = 2;
            public float Gravity = 0.3f;
            public float Drag = 2f;
            public float Wind;
            public float Tension = 1f;
            public Vector3 Force;
        }

        public partial class SculptData : Block
        {
            public UUID SculptTexture;
        }

        public partial class PhysicsProperties : Block
        {
            public float Density = 1000f;
            public float Friction = 0.6f;
            public float Restitution = 0.5f;
            public float GravityMultiplier = 1f;
            public PhysicsShapeType PhysicsShapeType;
        }

        /// <summary>
        /// The faces' textures: a default face and the faces that differ from it.
        /// </summary>
        public partial class TextureEntry : ICloneable
        {
            public static readonly UUID WHITE_TEXTURE = new("5748decc-f629-461c-9a36-a35a221fe21f");

            public TextureEntry(UUID defaultTexture)
            {
                DefaultTexture = new TextureEntryFace { TextureID = defaultTexture };
            }

            public TextureEntryFace DefaultTexture;
            public TextureEntryFace[] FaceTextures = new TextureEntryFace[32];

            public object Clone()
            {
                var copy = (TextureEntry)MemberwiseClone();
                copy.DefaultTexture = (TextureEntryFace)DefaultTexture?.Clone();
                copy.FaceTextures = Array.ConvertAll(FaceTextures, face => (TextureEntryFace)face?.Clone());
                return copy;
            }
        }

        public partial class TextureEntryFace : Block
        {
            public UUID TextureID;
            public Color4 RGBA = new(1f, 1f, 1f, 1f);
            public float RepeatU = 1f;
            public float RepeatV = 1f;
            public float OffsetU;
            public float OffsetV;
            public float Rotation;
            public float Glow;
            public bool Fullbright;

            /// <summary>
            /// The face's values as text.
            /// </summary>
            public override string ToString() => string.Create(CultureInfo.InvariantCulture,
                $"TextureID: {TextureID}, RGBA: {RGBA}, RepeatU: {RepeatU}, RepeatV: {RepeatV}, OffsetU: {OffsetU}, " +
                $"OffsetV: {OffsetV}, Rotation: {Rotation}, Glow: {Glow}, Fullbright: {Fullbright}");
        }

        /// <summary>
        /// The particles an object emits.
        /// </summary>
        public partial class ParticleSystem : Block
        {
            public uint PartFlags;
            public byte Pattern;
            public float MaxAge;
            public float StartAge;
            public float InnerAngle;
            public float OuterAngle;
            public float BurstRate;
            public float BurstRadius;
            public float BurstSpeedMin;
            public float BurstSpeedMax;
            public byte BurstPartCount;
            public Vector3 AngularVelocity;
            public Vector3 PartAcceleration;
            public UUID Texture;
            public UUID Target;
            public float PartMaxAge;
            public Color4 PartStartColor;
            public Color4 PartEndColor;
            public float PartStartScaleX;
            public float PartStartScaleY;
            public float PartEndScaleX;
            public float PartEndScaleY;

            /// <summary>
            /// The system as the rule list of an LSL llParticleSystem call.
            /// </summary>
            public Task<string> ToLSL()
            {
                static string F(float value) => value.ToString(CultureInfo.InvariantCulture);
                static string V(float x, float y, float z) => $"<{F(x)}, {F(y)}, {F(z)}>";
                var rules = new StringBuilder("[");
                rules.Append($"PSYS_PART_FLAGS, {PartFlags}, PSYS_SRC_PATTERN, {Pattern}, ");
                rules.Append($"PSYS_PART_START_COLOR, {V(PartStartColor.R, PartStartColor.G, PartStartColor.B)}, ");
                rules.Append($"PSYS_PART_START_ALPHA, {F(PartStartColor.A)}, ");
                rules.Append($"PSYS_PART_END_COLOR, {V(PartEndColor.R, PartEndColor.G, PartEndColor.B)}, ");
                rules.Append($"PSYS_PART_END_ALPHA, {F(PartEndColor.A)}, ");
                rules.Append($"PSYS_PART_START_SCALE, {V(PartStartScaleX, PartStartScaleY, 0)}, ");
                rules.Append($"PSYS_PART_END_SCALE, {V(PartEndScaleX, PartEndScaleY, 0)}, ");
                rules.Append($"PSYS_PART_MAX_AGE, {F(PartMaxAge)}, PSYS_SRC_MAX_AGE, {F(MaxAge)}, ");
                rules.Append($"PSYS_SRC_ACCEL, {V(PartAcceleration.X, PartAcceleration.Y, PartAcceleration.Z)}, ");
                rules.Append($"PSYS_SRC_ANGLE_BEGIN, {F(InnerAngle)}, PSYS_SRC_ANGLE_END, {F(OuterAngle)}, ");
                rules.Append($"PSYS_SRC_BURST_PART_COUNT, {BurstPartCount}, PSYS_SRC_BURST_RADIUS, {F(BurstRadius)}, ");
                rules.Append($"PSYS_SRC_BURST_RATE, {F(BurstRate)}, PSYS_SRC_BURST_SPEED_MIN, {F(BurstSpeedMin)}, ");
                rules.Append($"PSYS_SRC_BURST_SPEED_MAX, {F(BurstSpeedMax)}, ");
                rules.Append($"PSYS_SRC_OMEGA, {V(AngularVelocity.X, AngularVelocity.Y, AngularVelocity.Z)}, ");
                rules.Append($"PSYS_SRC_TEXTURE, \"{Texture}\", PSYS_SRC_TARGET_KEY, \"{Target}\"]");
                return Task.FromResult(rules.ToString());
            }
        }
    }
}

namespace OpenMetaverse
{
    /// <summary>
    /// The media shown on one face of an object.
    /// </summary>
    public partial class MediaEntry : ICloneable
    {
        public string CurrentURL = string.Empty;
        public string HomeURL = string.Empty;
        public bool AutoLoop;
        public bool AutoPlay;
        public bool AutoScale;
        public bool AutoZoom;
        public bool EnableAlterntiveImage;
        public bool EnableWhiteList;
        public bool InteractOnFirstClick;
        public int Width;
        public int Height;
        public string[] WhiteList = [];

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public enum DeRezDestination : byte
    {
        AgentInventorySave = 0,
        AgentInventoryCopy = 1,
        TaskInventory = 2,
        Attachment = 3,
        AgentInventoryTake = 4,
        ForceToGodInventory = 5,
        TrashFolder = 6,
        AttachmentToInventory = 7,
        AttachmentExists = 8,
        ReturnToOwner = 9,
        ReturnToLastOwner = 10
    }
}
