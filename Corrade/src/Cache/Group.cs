/*
 * Caches a group as an XML-serializable entry whose identity is its UUID alone. Equality, hashing
 * and both operators compare only Id, so entries with different names but the same UUID are equal.
 */
using System;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse.Types;
using OpenMetaverse;

namespace Corrade.Cache
{
    [XmlRoot("Group")]
    public class Group : IEquatable<Group>
    {
        /// <summary>
        /// Backing field shared by Id and SerializableId, so setting either one changes the other.
        /// </summary>
        private UUID _id;

        [XmlElement("Name")]
        public string Name { get; init; }

        [XmlIgnore]
        public UUID Id
        {
            get => _id;
            init => _id = value;
        }

        [XmlElement("Id")]
        public string SerializableId
        {
            get => _id.Guid.ToString();
            set
            {
                // Text that UUID.TryParse cannot read throws instead of leaving a default UUID.
                if (!UUID.TryParse(value, out var id))
                {
                    throw new InvalidOperationException();
                }

                _id = id;
            }
        }

        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create instances while reading.
        /// </summary>
        [UsedImplicitly]
        public Group()
        {
        }

        public Group(string name, UUID id)
        {
            Name = name;
            Id = id;
        }

        public bool Equals(Group other)
        {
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
            return Id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is Group other && Equals(other);
        }

        public static bool operator ==(Group a, Group b)
        {
            // A null left operand equals only a null right operand; otherwise Equals handles a
            // null right side.
            return a is null ? b is null : a.Equals(b);
        }

        public static bool operator !=(Group a, Group b)
        {
            return !(a == b);
        }
    }
}
