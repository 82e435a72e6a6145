// Part of the stand-in for the OpenMetaverse library: structured data (OSD) values and their LLSD
// XML form, and the structured data of a list of primitives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using OpenMetaverse.Primitives;
using OpenMetaverse.StructuredData;

namespace OpenMetaverse.StructuredData
{
    public enum OSDType
    {
        Unknown,
        Boolean,
        Integer,
        Real,
        String,
        UUID,
        Date,
        Binary,
        Map,
        Array
    }

    /// <summary>
    /// A structured data value; the base value is undefined.
    /// </summary>
    public class OSD
    {
        public virtual OSDType Type => OSDType.Unknown;

        public static implicit operator OSD(bool value) => new OSDBoolean(value);
        public static implicit operator OSD(int value) => new OSDInteger(value);
        public static implicit operator OSD(uint value) => new OSDInteger(unchecked((int)value));
        public static implicit operator OSD(double value) => new OSDReal(value);
        public static implicit operator OSD(string value) => new OSDString(value);
        public static implicit operator OSD(UUID value) => new OSDUUID(value);
        public static implicit operator OSD(DateTime value) => new OSDDate(value);
        public static implicit operator OSD(Vector3 value) => new OSDArray { value.X, value.Y, value.Z };
        public static implicit operator OSD(Quaternion value) => new OSDArray { value.X, value.Y, value.Z, value.W };
        public static implicit operator OSD(Color4 value) => new OSDArray { value.R, value.G, value.B, value.A };
    }

    public sealed class OSDBoolean(bool value) : OSD
    {
        public bool Value { get; } = value;
        public override OSDType Type => OSDType.Boolean;
    }

    public sealed class OSDInteger(int value) : OSD
    {
        public int Value { get; } = value;
        public override OSDType Type => OSDType.Integer;
    }

    public sealed class OSDReal(double value) : OSD
    {
        public double Value { get; } = value;
        public override OSDType Type => OSDType.Real;
    }

    public sealed class OSDString(string value) : OSD
    {
        public string Value { get; } = value ?? string.Empty;
        public override OSDType Type => OSDType.String;
    }

    public sealed class OSDUUID(UUID value) : OSD
    {
        public UUID Value { get; } = value;
        public override OSDType Type => OSDType.UUID;
    }

    public sealed class OSDDate(DateTime value) : OSD
    {
        public DateTime Value { get; } = value;
        public override OSDType Type => OSDType.Date;
    }

    public sealed class OSDBinary(byte[] value) : OSD
    {
        public byte[] Value { get; } = value ?? [];
        public override OSDType Type => OSDType.Binary;
    }

    /// <summary>
    /// Values by key, in the order they were added.
    /// </summary>
    public sealed class OSDMap : OSD, IEnumerable<KeyValuePair<string, OSD>>
    {
        private readonly List<KeyValuePair<string, OSD>> _entries = new();
        public override OSDType Type => OSDType.Map;

        public OSD this[string key]
        {
            get => _entries.FirstOrDefault(entry => entry.Key == key).Value ?? new OSD();
            set
            {
                _entries.RemoveAll(entry => entry.Key == key);
                _entries.Add(new KeyValuePair<string, OSD>(key, value));
            }
        }

        public void Add(string key, OSD value) => this[key] = value;

        public IEnumerator<KeyValuePair<string, OSD>> GetEnumerator() => _entries.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class OSDArray : OSD, IEnumerable<OSD>
    {
        private readonly List<OSD> _values = new();
        public override OSDType Type => OSDType.Array;

        public void Add(OSD value) => _values.Add(value ?? new OSD());

        public IEnumerator<OSD> GetEnumerator() => _values.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace OpenMetaverse.StructuredData.LLSD
{
    public static class OSDParser
    {
        /// <summary>
        /// The value as an LLSD XML document.
        /// </summary>
        public static string SerializeLLSDXmlString(OSD data)
        {
            var encoding = new UTF8Encoding(false);
            using var stream = new MemoryStream();
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding }))
            {
                writer.WriteStartElement("llsd");
                Write(writer, data);
                writer.WriteEndElement();
            }

            return encoding.GetString(stream.ToArray());
        }

        private static void Write(XmlWriter writer, OSD data)
        {
            switch (data)
            {
                case OSDBoolean value:
                    writer.WriteElementString("boolean", value.Value ? "1" : "0");
                    break;
                case OSDInteger value:
                    writer.WriteElementString("integer", value.Value.ToString(CultureInfo.InvariantCulture));
                    break;
                case OSDReal value:
                    writer.WriteElementString("real", value.Value.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case OSDString value:
                    writer.WriteElementString("string", value.Value);
                    break;
                case OSDUUID value:
                    writer.WriteElementString("uuid", value.Value.ToString());
                    break;
                case OSDDate value:
                    writer.WriteElementString("date",
                        value.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
                    break;
                case OSDBinary value:
                    writer.WriteStartElement("binary");
                    writer.WriteAttributeString("encoding", "base64");
                    writer.WriteString(Convert.ToBase64String(value.Value));
                    writer.WriteEndElement();
                    break;
                case OSDMap map:
                    writer.WriteStartElement("map");
                    foreach (var (key, value) in map)
                    {
                        writer.WriteElementString("key", key);
                        Write(writer, value);
                    }

                    writer.WriteEndElement();
                    break;
                case OSDArray array:
                    writer.WriteStartElement("array");
                    foreach (var value in array) Write(writer, value);
                    writer.WriteEndElement();
                    break;
                default:
                    writer.WriteElementString("undef", null);
                    break;
            }
        }
    }
}

namespace OpenMetaverse
{
    public static partial class Helpers
    {
        /// <summary>
        /// The primitives as a map by local ID of each primitive's data.
        /// </summary>
        public static OSD PrimListToOSD(List<Primitive> primitives)
        {
            var map = new OSDMap();
            foreach (var primitive in primitives) map[primitive.LocalID.ToString(CultureInfo.InvariantCulture)] = ToOSD(primitive);
            return map;
        }

        private static OSDMap ToOSD(Primitive primitive)
        {
            var shape = primitive.PrimData;
            var properties = primitive.Properties;
            var map = new OSDMap
            {
                { "id", primitive.ID }, { "local_id", primitive.LocalID }, { "parent_id", primitive.ParentID },
                { "owner_id", primitive.OwnerID }, { "position", primitive.Position },
                { "rotation", primitive.Rotation }, { "scale", primitive.Scale }, { "flags", (uint)primitive.Flags },
                {
                    "shape", new OSDMap
                    {
                        { "pcode", (int)shape.PCode }, { "material", (int)shape.Material },
                        { "profile_curve", (int)shape.ProfileCurve }, { "profile_hole", (int)shape.ProfileHole },
                        { "path_curve", (int)shape.PathCurve }, { "path_begin", shape.PathBegin },
                        { "path_end", shape.PathEnd }, { "path_radius_offset", shape.PathRadiusOffset },
                        { "path_skew", shape.PathSkew }, { "path_scale_x", shape.PathScaleX },
                        { "path_scale_y", shape.PathScaleY }, { "path_shear_x", shape.PathShearX },
                        { "path_shear_y", shape.PathShearY }, { "path_taper_x", shape.PathTaperX },
                        { "path_taper_y", shape.PathTaperY }, { "path_twist", shape.PathTwist },
                        { "path_twist_begin", shape.PathTwistBegin }, { "path_revolutions", shape.PathRevolutions },
                        { "profile_begin", shape.ProfileBegin }, { "profile_end", shape.ProfileEnd },
                        { "profile_hollow", shape.ProfileHollow }
                    }
                },
                { "textures", ToOSD(primitive.Textures) }
            };
            if (properties is not null)
            {
                map["name"] = properties.Name;
                map["description"] = properties.Description;
                map["creator_id"] = properties.CreatorID;
                map["group_id"] = properties.GroupID;
                map["permissions"] = new OSDMap
                {
                    { "base_mask", (uint)properties.Permissions.BaseMask },
                    { "owner_mask", (uint)properties.Permissions.OwnerMask },
                    { "group_mask", (uint)properties.Permissions.GroupMask },
                    { "everyone_mask", (uint)properties.Permissions.EveryoneMask },
                    { "next_owner_mask", (uint)properties.Permissions.NextOwnerMask }
                };
            }

            if (primitive.Light is { } light)
                map["light"] = new OSDMap
                {
                    { "color", light.Color }, { "intensity", light.Intensity }, { "radius", light.Radius },
                    { "cutoff", light.Cutoff }, { "falloff", light.Falloff }
                };
            if (primitive.Flexible is { } flexible)
                map["flexible"] = new OSDMap
                {
                    { "softness", flexible.Softness }, { "gravity", flexible.Gravity }, { "drag", flexible.Drag },
                    { "wind", flexible.Wind }, { "tension", flexible.Tension }, { "force", flexible.Force }
                };
            if (primitive.Sculpt is { } sculpt) map["sculpt"] = new OSDMap { { "texture", sculpt.SculptTexture } };
            return map;
        }

        private static OSDMap ToOSD(Primitive.TextureEntry textures)
        {
            OSDMap Face(Primitive.TextureEntryFace face) => new()
            {
                { "texture_id", face.TextureID }, { "color", face.RGBA }, { "repeat_u", face.RepeatU },
                { "repeat_v", face.RepeatV }, { "offset_u", face.OffsetU }, { "offset_v", face.OffsetV },
                { "rotation", face.Rotation }, { "glow", face.Glow }, { "fullbright", face.Fullbright }
            };

            var faces = new OSDArray();
            for (var i = 0; i < textures.FaceTextures.Length; ++i)
                if (textures.FaceTextures[i] is { } face)
                {
                    var entry = Face(face);
                    entry["face"] = i;
                    faces.Add(entry);
                }

            return new OSDMap { { "default", Face(textures.DefaultTexture) }, { "faces", faces } };
        }
    }
}
