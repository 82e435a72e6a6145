// Part of the stand-in for the OpenMetaverse library: the objects of the stand-in grid's regions.
// Each object is one primitive; a linked primitive names its root by local ID in "Parent".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using OpenMetaverse.Primitives;

namespace OpenMetaverse.StandIn
{
    public partial class WorldRegion
    {
        public List<WorldObject> Objects { get; set; } = new();

        public WorldObject FindObject(uint localID)
        {
            return Objects.FirstOrDefault(o => o.LocalID == localID);
        }

        public WorldObject FindObject(UUID id)
        {
            return Objects.FirstOrDefault(o => o.Key == id);
        }

        /// <summary>
        /// A local ID no object of the region holds yet.
        /// </summary>
        public uint NextLocalID()
        {
            return Objects.Count == 0 ? 1000u : Objects.Max(o => o.LocalID) + 1;
        }
    }

    public partial class WorldObject
    {
        public string ID { get; set; }
        public uint LocalID { get; set; }
        public uint Parent { get; set; }
        public string Name { get; set; } = "Object";
        public string Description { get; set; } = string.Empty;
        public string Owner { get; set; }
        public string Creator { get; set; }
        public string Group { get; set; }
        public bool GroupOwned { get; set; }
        public float[] At { get; set; }
        public float[] Rotation { get; set; }
        public float[] Scale { get; set; }
        public PermissionMask BaseMask { get; set; } = PermissionMask.All;
        public PermissionMask OwnerMask { get; set; } = PermissionMask.All;
        public PermissionMask GroupMask { get; set; }
        public PermissionMask EveryoneMask { get; set; }
        public PermissionMask NextOwnerMask { get; set; } = PermissionMask.All;
        public int SalePrice { get; set; }
        public SaleType SaleType { get; set; }
        public PrimFlags Flags { get; set; }
        public Material Material { get; set; } = Material.Wood;

        /// <summary>
        /// The price the pay dialog suggests, then the prices of its buttons.
        /// </summary>
        public int[] PayPrices { get; set; } = [-2, -2, -2, -2, -2];

        /// <summary>
        /// The home URLs of the media on the object's faces, by face.
        /// </summary>
        public List<string> Media { get; set; } = new();

        /// <summary>
        /// The items inside the object.
        /// </summary>
        public List<WorldInventory> Inventory { get; set; } = new();

        public DateTime Created { get; set; } = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [JsonIgnore] public UUID Key => UUID.Parse(ID);
        /// <summary>
        /// The object's shape; a box unless the object was made otherwise.
        /// </summary>
        [JsonIgnore] public Primitive.ConstructionData Shape { get; set; } = new()
        {
            PCode = PCode.Primitive, ProfileCurve = ProfileCurve.Square, PathCurve = PathCurve.Line, PathEnd = 1f,
            ProfileEnd = 1f, PathScaleX = 1f, PathScaleY = 1f, PathRevolutions = 1f
        };

        [JsonIgnore] public Primitive.LightData Light { get; set; }
        [JsonIgnore] public Primitive.FlexibleData Flexible { get; set; } = new();
        [JsonIgnore] public Primitive.SculptData Sculpt { get; set; } = new();
        [JsonIgnore] public Primitive.PhysicsProperties Physics { get; set; } = new();
        [JsonIgnore] public Primitive.TextureEntry Textures { get; set; } = new(Primitive.TextureEntry.WHITE_TEXTURE);
        [JsonIgnore] public Primitive.ParticleSystem Particles { get; set; } = new();
        [JsonIgnore] public MediaEntry[] MediaEntries { get; set; }
        [JsonIgnore] public int MediaVersion { get; set; }

        /// <summary>
        /// Who touched, clicked or grabbed the object, oldest first.
        /// </summary>
        [JsonIgnore] public List<(UUID Agent, string Action)> Touches { get; } = new();

        [JsonIgnore]
        public UUID OwnerKey => Owner is null ? UUID.Zero : UUID.Parse(Owner);
        public UUID GroupKey => Group is null ? UUID.Zero : UUID.Parse(Group);

        public Vector3 Position
        {
            get => At is { Length: 3 } ? new Vector3(At[0], At[1], At[2]) : Vector3.Zero;
            set => At = [value.X, value.Y, value.Z];
        }

        [JsonIgnore]
        public Quaternion Orientation
        {
            get => Rotation is { Length: 4 }
                ? new Quaternion(Rotation[0], Rotation[1], Rotation[2], Rotation[3])
                : Quaternion.Identity;
            set => Rotation = [value.X, value.Y, value.Z, value.W];
        }

        [JsonIgnore]
        public Vector3 Size
        {
            get => Scale is { Length: 3 } ? new Vector3(Scale[0], Scale[1], Scale[2]) : new Vector3(0.5f, 0.5f, 0.5f);
            set => Scale = [value.X, value.Y, value.Z];
        }

        [JsonIgnore]
        public Permissions Permissions
        {
            get => new((uint)BaseMask, (uint)EveryoneMask, (uint)GroupMask, (uint)NextOwnerMask, (uint)OwnerMask);
            set
            {
                BaseMask = value.BaseMask;
                EveryoneMask = value.EveryoneMask;
                GroupMask = value.GroupMask;
                NextOwnerMask = value.NextOwnerMask;
                OwnerMask = value.OwnerMask;
            }
        }

        private static UUID Parse(string id)
        {
            return id is null ? UUID.Zero : UUID.Parse(id);
        }

        /// <summary>
        /// The object's media by face, made from the seeded URLs the first time it is asked for.
        /// </summary>
        public MediaEntry[] FaceMedia()
        {
            return MediaEntries ??= Media.Select(url => new MediaEntry { HomeURL = url, CurrentURL = url }).ToArray();
        }

        /// <summary>
        /// The agent may change an object it owns, or one owned by a group it is in.
        /// </summary>
        public bool CanModify(World world, UUID agent)
        {
            if (Parse(Owner) == agent) return true;
            return GroupOwned && world.FindGroup(Parse(Group))?.Member(agent) is not null;
        }

        /// <summary>
        /// The object as an update from the region tells it: without its properties.
        /// </summary>
        public Primitive ToPrimitive(WorldRegion region)
        {
            var primitive = new Primitive
            {
                ID = Key, LocalID = LocalID, ParentID = Parent, RegionHandle = region.Handle,
                OwnerID = Parse(Owner), Position = Position, Rotation = Orientation, Scale = Size, Flags = Flags,
                PrimData = Shape with { Material = Material }, Light = Light, Flexible = Flexible, Sculpt = Sculpt, PhysicsProps = Physics, Textures = Textures,
                ParticleSys = Particles
            };
            return new Primitive(primitive);
        }

        public Primitive.ObjectProperties ToProperties()
        {
            var properties = new Primitive.ObjectProperties
            {
                ObjectID = Key, CreatorID = Parse(Creator ?? Owner), OwnerID = Parse(Owner), GroupID = Parse(Group),
                LastOwnerID = Parse(Owner), CreationDate = Created, Permissions = Permissions, SalePrice = SalePrice,
                SaleType = SaleType, Name = Name, Description = Description, TouchName = string.Empty,
                SitName = string.Empty
            };
            return properties;
        }
    }

    public partial class World
    {
        /// <summary>
        /// The region and object of the given key, or nulls.
        /// </summary>
        public (WorldRegion Region, WorldObject Object) FindObject(UUID id)
        {
            lock (this)
                foreach (var region in Regions)
                    if (region.FindObject(id) is { } found)
                        return (region, found);
            return (null, null);
        }
    }
}
