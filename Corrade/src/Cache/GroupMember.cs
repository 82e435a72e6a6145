/*
 * Holds one cached group member that can round-trip through XML. The two UUIDs live in private
 * fields. Code uses the init-only UUID properties, while XmlSerializer reads and writes the string
 * properties in hyphenated "D" form. Equality and hashing use only the group UUID and member UUID,
 * so records that differ only in names or online text compare equal.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse.Types;
using OpenMetaverse;

namespace Corrade.Cache
{
    [XmlRoot(ElementName = nameof(GroupMember))]
    public class GroupMember : IEquatable<GroupMember>
    {
        private string _online;
        private UUID _id;
        private UUID _groupId;

        [XmlElement(ElementName = "Group")]
        public string Group { get; init; }

        [XmlIgnore]
        public UUID Id
        {
            get => _id;
            init => _id = value;
        }

        /// <summary>
        /// Property utilized for XML deserialization purposes, do not use.
        /// </summary>
        [XmlElement(ElementName = "Id")]
        public string SerializableId
        {
            get => _id.Guid.ToString("D");
            set
            {
                // Malformed text throws instead of leaving the previous UUID, so a bad Id element
                // aborts deserializing the record.
                if (!UUID.TryParse(value, out var result))
                {
                    throw new InvalidOperationException();
                }

                _id = result;
            }
        }

        [XmlIgnore]
        public UUID GroupId
        {
            get => _groupId;
            init => _groupId = value;
        }

        /// <summary>
        /// Property utilized for XML serialization purposes, do not use.
        /// </summary>
        [XmlElement(ElementName = "GroupId")]
        public string SerializableGroupId
        {
            get => _groupId.Guid.ToString("D");
            set
            {
                // Same rule as SerializableId: an unparseable GroupId element throws rather than
                // keeping the old value.
                if (!UUID.TryParse(value, out var result))
                {
                    throw new InvalidOperationException();
                }

                _groupId = result;
            }
        }

        [XmlElement(ElementName = "FirstName")]
        public string FirstName { get; init; }

        [XmlElement(ElementName = "LastName")]
        public string LastName { get; init; }

        [XmlElement(ElementName = "Online")]
        public string Online
        {
            get => _online;
            // Parseable text is read in the current culture, taken as UTC when it carries no
            // offset, and stored as a UTC string with six fractional digits and a literal Z. Text
            // that does not parse is kept verbatim, so Online is not guaranteed to be a date.
            set => _online = DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result) ? result.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ") : value;
        }

        /// <summary>
        /// Parameterless constructor.
        /// </summary>
        [UsedImplicitly]
        public GroupMember()
        {
        }

        public GroupMember(string groupName, UUID groupId, string firstName, string lastName, string id)
        {
            Group = groupName;
            GroupId = groupId;
            FirstName = firstName;
            LastName = lastName;
            Id = (UUID)id;
        }

        /// <summary>
        /// Online is assigned after the chained constructor runs, and it goes through the
        /// normalizing setter above.
        /// </summary>
        public GroupMember(string groupName, UUID groupId, string firstName, string lastName, string id, string online) : this(groupName, groupId, firstName, lastName,
            id) => Online = online;

        public bool Equals(GroupMember other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other is null)
            {
                return false;
            }

            // Only the two UUIDs are compared, matching GetHashCode so equal members hash alike in
            // sets and dictionaries.
            return GroupId.Equals(other.GroupId) && Id.Equals(other.Id);
        }

        public override int GetHashCode() => HashCode.Combine(Id, GroupId);

        public override bool Equals(object obj) => obj is GroupMember other && Equals(other);

        public static bool operator ==(GroupMember a, GroupMember b)
        {
            // Two null operands are equal. A null left operand never reaches Equals.
            if (a is null)
            {
                return b is null;
            }

            return a.Equals(b);
        }

        public static bool operator !=(GroupMember a, GroupMember b) => !(a == b);
    }
}
