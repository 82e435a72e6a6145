/*
 * Identifies a region by name, handle and UUID, any of which may be left unset, and maps to XML
 * with the UUID written as a string element. Equality holds when any one set field matches, and
 * both operators route through it.
 */
using System;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Cache
{
    [XmlRoot(ElementName = nameof(Region))]
    public class Region : IEquatable<Region>
    {
        /// <summary>
        /// Backs both Id and SerializableId, so the typed form and the XML form always read the
        /// same value.
        /// </summary>
        private UUID _id;
        [XmlElement(ElementName = nameof(Name))]
        public string Name { get; init; }

        [XmlElement(ElementName = nameof(Handle))]
        public ulong Handle { get; init; }

        [XmlIgnore]
        public UUID Id
        {
            get => _id;
            init => _id = value;
        }

        [XmlElement(ElementName = nameof(Id))]
        public string SerializableId
        {
            // The D format writes the 32 hex digits in hyphen-separated groups.
            get => _id.Guid.ToString("D");
            set
            {
                // An Id element that cannot be parsed throws, which ends deserialization instead
                // of leaving a zero UUID.
                if (!UUID.TryParse(value, out UUID uuid))
                    throw new InvalidOperationException();
                _id = uuid;
            }
        }

        [UsedImplicitly]
        public Region()
        {
        }

        public Region(string name, ulong handle, UUID id)
        {
            Name = name;
            Handle = handle;
            Id = id;
        }

        /// <summary>
        /// Leaves Id at its default, which Equals never counts as a match.
        /// </summary>
        public Region(string name, ulong handle)
        {
            Name = name;
            Handle = handle;
        }

        /// <summary>
        /// Leaves Name null, so only Handle or Id can make this region equal to another.
        /// </summary>
        public Region(ulong handle, UUID id)
        {
            Handle = handle;
            Id = id;
        }

        public bool Equals(Region other)
        {
            // Reference equality.
            if (ReferenceEquals(this, other))
                return true;

            // If a null reference.
            if (ReferenceEquals(other, null))
                return false;

            // A match on any one field makes two regions equal, so this is not transitive; a missing
            // name or a default UUID never counts as a match.
            return (Name != null && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)) ||
                   Handle.Equals(other.Handle) || (Id != UUID.Zero && Id.Equals(other.Id));
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, Handle, Id);
        }

        public override bool Equals(object obj)
        {
            return obj is Region other && Equals(other);
        }

        public static bool operator ==(Region a, Region b)
        {
            // Two null references are equal. A non-null left side defers to Equals, which returns
            // false for a null right side.
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(Region a, Region b)
        {
            return !(a == b);
        }
    }
}
