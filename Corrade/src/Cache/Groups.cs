using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Cache
{
    /// <summary>
    ///     Group information.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Groups", Namespace = "urn:corrade-groups-schema")]
    [XmlInclude(typeof(Group))]
    public class Groups : IDisposable
    {
        /// <summary>
        /// Group cache indexed both by UUID and by name, with names compared ordinally and
        /// case-insensitively.
        /// </summary>
        [XmlIgnore] public static readonly XmlSerializer XmlSerializer = new XmlSerializer(typeof(Groups));
        private readonly CacheStore<UUID, string, Group> _groupStore = new CacheStore<UUID, string, Group>(new UUIDEqualityComparer(), new StringOrdinalIgnoreCaseEqualityComparer());

        /// <summary>
        ///     Default constructor for XML (de-)serialization.
        /// </summary>
        public Groups()
        {
            // Forwards store changes to GroupsUpdated; Dispose detaches this handler.
            _groupStore.CacheStoreUpdated += GroupStore_CacheStoreUpdated;
        }

        [XmlElement(ElementName = "Group")]
        public Group[] Group
        {
            // Copies the store's groups into an array so the serializer writes a snapshot.
            get
            {
                var groups = new List<Group>();
                foreach (var item in _groupStore)
                {
                    groups.Add(item);
                }
                return groups.ToArray();
            }
            set
            {
                // There is no null check here, unlike GroupMembers.GroupMember, so a null array
                // from the caller throws.
                foreach (var item in value)
                {
                    // Entries loaded here go through the store's own Add, so any update event
                    // comes from the store, not from this class.
                    _groupStore.Add(item.Id, item.Name, item);
                }
            }
        }

        [XmlElement(ElementName = "Count")]
        public int Count => _groupStore.Count;

        /// <summary>
        ///     This event is called when the caches are updated.
        /// </summary>
        public event EventHandler GroupsUpdated;

        public void Dispose()
        {
            _groupStore.CacheStoreUpdated -= GroupStore_CacheStoreUpdated;
        }

        /// <summary>
        ///     This event is called when the group cache is updated. It will trigger the upper-level updated event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GroupStore_CacheStoreUpdated(object sender, EventArgs e)
        {
            GroupsUpdated?.Invoke(this, e);
        }

        /// <summary>
        ///     Adds a group to the local cache.
        /// </summary>
        /// <param name="obj">the group to add</param>
        [UsedImplicitly]
        public void Add(object obj)
        {
            if (obj is not Group group) return;
            _groupStore.Add(group.Id, group.Name, group);
        }

        /// <summary>
        ///     Adds a specific set of groups to the local cache.
        /// </summary>
        /// <param name="groups">the groups to add</param>
        public void Add(Groups groups)
        {
            // Each group is added one at a time, so the store may report one update per group
            // rather than one for the batch.
            foreach (var item in groups.Group)
            {
                _groupStore.Add(item.Id, item.Name, item);
            }
        }

        /// <summary>
        ///     Gets a specific gro from the cache.
        /// </summary>
        /// <param name="groupUUID">the group UUID</param>
        /// <param name="group">the returned group</param>
        /// <returns>true if group was found</returns>
        public bool TryGetValue(UUID groupUUID, out Group group)
        {
            return _groupStore.TryGetValue(groupUUID, out group);
        }

        /// <summary>
        ///     Adds a gto to the local cache.
        /// </summary>
        /// <param name="group">the gto to add</param>
        /// <returns></returns>
        public bool Add(Group group)
        {
            // The result is whatever the store's Add returns for this UUID and name.
            return _groupStore.Add(group.Id, group.Name, group);
        }

        /// <summary>
        ///     Adds a set of groups to the local cache.
        /// </summary>
        /// <param name="groups">the set of groups to add</param>
        /// <returns>true if the groups were updated</returns>
        public bool Add(IEnumerable<OpenMetaverse.Group> groups)
        {
            // Library groups are turned into cache entries that keep only the name and UUID.
            var cacheObjects = new List<CacheObject<UUID, string, Group>>();
            foreach (var group in groups)
            {
                cacheObjects.Add(new CacheObject<UUID, string, Group>(group.ID, group.Name, new Group(group.Name, group.ID)));
            }
            // The whole list is handed to the store in one call, which decides whether anything
            // was updated.
            return _groupStore.Add(cacheObjects);
        }

        /// <summary>
        ///     Gets a specific group from the cache.
        /// </summary>
        /// <param name="groupName">the group name</param>
        /// <param name="group">the returned group</param>
        /// <returns>true if group was found</returns>
        public bool TryGetValue(string groupName, out Group group)
        {
            // Matches the name regardless of letter case, because of the comparer given to the
            // store.
            return _groupStore.TryGetValue(groupName, out group);
        }

        /// <summary>
        ///     Removes a specific group from the cache.
        /// </summary>
        /// <param name="groupUUID">the group UUID</param>
        /// <param name="group">the returned group</param>
        /// <returns>true if group has been removed</returns>
        public bool TryRemove(UUID groupUUID, out Group group)
        {
            // The group is removed by UUID alone; the store is responsible for dropping its name
            // index.
            return _groupStore.TryRemove(groupUUID, out group);
        }

        /// <summary>
        ///     Checks if the group with the specific name is in the cache.
        /// </summary>
        /// <param name="groupName">the name of the group</param>
        /// <returns>true if the group is in the cache</returns>
        public bool Contains(string groupName)
        {
            return _groupStore.Contains(groupName);
        }
    }
}
