/*
 * Describes one muted entry that can be written to and read from XML and converted both ways to
 * the library's MuteEntry type. Two mutes count as equal when their Id values are equal. The Id is
 * kept in a backing field so that it can be set either directly or from its string form during
 * deserialization.
 */
using System;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Cache
{
    [XmlRoot(ElementName = "Mute")]
    public class Mute : IEquatable<Mute>
    {
        private UUID _id;

        [XmlElement(ElementName = "Name")] public string Name { get; init; }

        [XmlElement(ElementName = "Type")] public MuteType Type { get; init; }

        /// <summary>
        /// Left out of the XML, because SerializableId carries the same value as text.
        /// </summary>
        [XmlIgnore] public UUID Id { get => _id; init => _id = value; }

        [XmlElement(ElementName = "Id")]
        public string SerializableId
        {
            // Written in the hyphenated "D" form.
            get => _id.Guid.ToString("D");
            set
            {
                // Text that does not parse as a UUID stops deserialization with an exception
                // instead of leaving Id unchanged.
                if (!UUID.TryParse(value, out var id))
                {
                    throw new InvalidOperationException();
                }
                _id = id;
            }
        }

        [XmlElement(ElementName = "Flags")] public MuteFlags Flags { get; init; }

        [UsedImplicitly]
        public Mute()
        {
        }

        public Mute(string name, UUID id)
        {
            Name = name;
            Id = id;
        }

        public bool Equals(Mute other)
        {
            // A shared reference returns at once. Otherwise only Id is compared, so mutes that
            // differ in Name, Type or Flags still count as equal.
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other is null)
            {
                return false;
            }

            return Id.Equals(other.Id);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, Id);
        }

        public override bool Equals(object obj)
        {
            return obj is Mute mute && Equals(mute);
        }

        public static bool operator ==(Mute a, Mute b)
        {
            // A null left side equals only a null right side. A non-null left side defers to
            // Equals, which returns false for a null right side.
            if (a is null)
            {
                return b is null;
            }

            return a.Equals(b);
        }

        public static bool operator !=(Mute a, Mute b)
        {
            return !(a == b);
        }

        public static implicit operator MuteEntry(Mute mute)
        {
            // Null converts to null, and otherwise Flags, Id, Name and Type are copied across one
            // by one.
            if (mute is null)
            {
                return null;
            }

            return new MuteEntry
            {
                Flags = mute.Flags,
                ID = mute.Id,
                Name = mute.Name,
                Type = mute.Type
            };
        }

        public static implicit operator Mute(MuteEntry mute)
        {
            // Mirrors the conversion above: null stays null, and the name and ID go through the
            // constructor before Type and Flags are set.
            if (mute is null)
            {
                return null;
            }

            return new Mute(mute.Name, mute.ID)
            {
                Type = mute.Type,
                Flags = mute.Flags
            };
        }
    }
}
