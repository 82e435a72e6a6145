/*
 * Holds map friends in a store that can be looked up either by agent UUID or by name, with names
 * matched ordinally and case-insensitively. It exposes them to XmlSerializer as an array of
 * MapFriend elements. Any change the store reports is raised again as MapFriendsUpdated, so one
 * subscriber on this object hears every change made through the wrapper methods. Deserialization
 * fills the store through the array setter, and serialization reads a fresh snapshot through the
 * getter.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Cache
{
    [Serializable]
    [XmlRoot(Namespace = "urn:corrade-mapfriends-schema", ElementName = "MapFriends")]
    [XmlInclude(typeof(MapFriend))]
    public class MapFriends : IDisposable
    {
        /// <summary>
        /// Shared by every instance, so the serializer for this type is built only once.
        /// </summary>
        [XmlIgnore] public static readonly XmlSerializer XmlSerializer = new XmlSerializer(typeof(MapFriends));

        private CacheStore<UUID, string, MapFriend> _mapFriendStore =
            new CacheStore<UUID, string, MapFriend>(new UUIDEqualityComparer(),
                new StringOrdinalIgnoreCaseEqualityComparer());

        public MapFriends()
        {
            // Subscribed here and removed again in Dispose; Dispose does nothing else, so the
            // store keeps its entries.
            _mapFriendStore.CacheStoreUpdated += MapFriendStore_CacheStoreUpdated;
        }

        public void Dispose()
        {
            _mapFriendStore.CacheStoreUpdated -= MapFriendStore_CacheStoreUpdated;
        }

        private void MapFriendStore_CacheStoreUpdated(object sender, EventArgs e)
        {
            MapFriendsUpdated?.Invoke(this, e);
        }

        public event EventHandler MapFriendsUpdated;

        /// <summary>
        /// The getter copies the store into a new array on each call, so callers can change that
        /// array without touching the cache. The setter adds each element under its Id and Name and
        /// does not clear existing entries first.
        /// </summary>
        [XmlElement(ElementName = "MapFriend")]
        public MapFriend[] MapFriend
        {
            get
            {
                var mapFriends = new List<MapFriend>();
                foreach (var mapFriend in _mapFriendStore)
                {
                    mapFriends.Add(mapFriend);
                }

                return mapFriends.ToArray();
            }
            set
            {
                foreach (var mapFriend in value)
                {
                    _mapFriendStore.Add(mapFriend.Id, mapFriend.Name, mapFriend);
                }
            }
        }

        [XmlElement(ElementName = "Count")]
        public int Count => _mapFriendStore.Count;

        [UsedImplicitly]
        public void Add(object obj)
        {
            if (obj is MapFriend mapFriend)
            {
                _mapFriendStore.Add(mapFriend.Id, mapFriend.Name, mapFriend);
            }
        }

        public bool Add(MapFriend mapFriend)
        {
            return _mapFriendStore.Add(mapFriend.Id, mapFriend.Name, mapFriend);
        }

        /// <summary>
        /// Wraps each friend as a cache object keyed by Id and Name, so the whole batch goes to the
        /// store in one call and the store's result is returned.
        /// </summary>
        public bool Add(IEnumerable<MapFriend> mapFriends)
        {
            var cacheObjects = new List<CacheObject<UUID, string, MapFriend>>();
            foreach (var mapFriend in mapFriends)
            {
                cacheObjects.Add(new CacheObject<UUID, string, MapFriend>(mapFriend.Id, mapFriend.Name, mapFriend));
            }

            return _mapFriendStore.Add(cacheObjects);
        }

        /// <summary>
        /// Matches on Id alone; the Name of the given friend plays no part.
        /// </summary>
        public bool Contains(MapFriend mapFriend)
        {
            return _mapFriendStore.Contains(mapFriend.Id);
        }

        public bool Contains(UUID mapFriendUUID)
        {
            return _mapFriendStore.Contains(mapFriendUUID);
        }

        public bool Contains(string mapFriendName)
        {
            return _mapFriendStore.Contains(mapFriendName);
        }

        public bool TryGetValue(string mapFriendName, out MapFriend mapFriend)
        {
            return _mapFriendStore.TryGetValue(mapFriendName, out mapFriend);
        }

        public bool TryGetValue(UUID mapFriendUUID, out MapFriend mapFriend)
        {
            return _mapFriendStore.TryGetValue(mapFriendUUID, out mapFriend);
        }

        public bool TryRemove(UUID mapFriendUUID, out MapFriend mapFriend)
        {
            return _mapFriendStore.TryRemove(mapFriendUUID, out mapFriend);
        }

        public bool TryRemove(string mapFriendName, out MapFriend mapFriend)
        {
            return _mapFriendStore.TryRemove(mapFriendName, out mapFriend);
        }
    }
}
