/*
 * Holds a friend's name, id, region and position for XML serialization, with identity taken from
 * the id alone: equality, hashing and both operators compare only the UUID. The id sits in a
 * private field and goes to and from XML as a "D"-format GUID string through SerializableId.
 * MapFriendAddedEventArgs carries one MapFriend to event handlers.
 */
using System;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Cache
{
    [XmlRoot(ElementName = "MapFriend")]
    public class MapFriend: IEquatable<MapFriend>
    {
        [XmlElement(ElementName = "Region")]
        public string Region { get; init; }

        /// <remarks>
        /// Not serialized automatically to XML.  It is instead serialized as string and the set operator will parse it and update the UUID.
        /// </remarks>
        private UUID _id;

        [XmlIgnore]
        public UUID Id
        {
            get => _id;
            // Init-only, so code can set the id only at construction; XML deserialization sets it
            // through SerializableId.
            init => _id = value;
        }

        [XmlElement(ElementName = "Id")]
        public string SerializableId
        {
            get => _id.Guid.ToString("D");
            set
            {
                // Text that UUID.TryParse rejects throws, which stops deserialization rather than
                // leaving a default id.
                if (!UUID.TryParse(value, out UUID uuid))
                {
                    throw new InvalidOperationException();
                }
                this._id = uuid;
            }
        }

        [XmlElement(ElementName = "Position")]
        public Vector3 Position { get; init; }

        [XmlElement(ElementName = "Name")]
        public string Name { get; init; }


        // Default constructor for XML (de-)serialization.
        [UsedImplicitly]
        public MapFriend()
        {
        }

        // Constructor for when the region and position are not yet known.
        public MapFriend(string name, UUID id)
        {
            this.Name = name;
            // Region and Position keep their default values here.
            this._id = id;
        }

        public bool Equals(MapFriend other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other is null) return false;
            // Two instances with the same Id but a different Name, Region or Position count as
            // equal.
            return this.Id.Equals(other.Id);
        }

        public override int GetHashCode()
        {
            // Hashes only Id, so it stays consistent with Equals when used as a dictionary or set
            // key.
            return this.Id.GetHashCode();
        }


        public override bool Equals(object obj)
        {
            return obj is MapFriend other && this.Equals(other);
        }

        public static bool operator ==(MapFriend a, MapFriend b)
        {
            // Two nulls are equal; a null left side with a non-null right side is unequal.
            if (a is null) return b is null;
            return a.Equals(b);
        }

        public static bool operator !=(MapFriend a, MapFriend b)
        {
            return !(a == b);
        }
    }


    public class MapFriendAddedEventArgs : EventArgs
    {
        public readonly MapFriend MapFriend;

        public MapFriendAddedEventArgs(MapFriend mapFriend)
        {
            this.MapFriend = mapFriend;
        }
    }
}
