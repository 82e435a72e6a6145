#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

#endregion

namespace Corrade.Cache
{
    /// <summary>
    /// Keeps each object under two keys in two maps. Both maps hold the same objects, so a value
    /// can be found or removed by either key. Every change that succeeds raises CacheStoreUpdated.
    /// </summary>
    public class CacheStore<TA, TB, TO> : IEnumerable<CacheObject<TA, TB, TO>>
    {
        [CanBeNull] private static IEqualityComparer<TA> _equalityComparerA;
        [CanBeNull] private static IEqualityComparer<TB> _equalityComparerB;
        private readonly ConcurrentDictionary<TA, CacheObject<TA, TB, TO>> _cacheTa;
        private readonly ConcurrentDictionary<TB, CacheObject<TA, TB, TO>> _cacheTb;

        public CacheStore(IEqualityComparer<TA> equalityComparerA, IEqualityComparer<TB> equalityComparerB)
        {
            _equalityComparerA = equalityComparerA;
            _equalityComparerB = equalityComparerB;
            _cacheTa = new ConcurrentDictionary<TA, CacheObject<TA, TB, TO>>(_equalityComparerA);
            _cacheTb = new ConcurrentDictionary<TB, CacheObject<TA, TB, TO>>(_equalityComparerB);
        }

        public event EventHandler CacheStoreUpdated;

        /// <summary>
        /// Both maps hold the same objects, so counting one map is enough.
        /// </summary>
        public int Count => _cacheTa.Count;

        IEnumerator<CacheObject<TA, TB, TO>> IEnumerable<CacheObject<TA, TB, TO>>.GetEnumerator()
        {
            return _cacheTa.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _cacheTa.GetEnumerator();
        }

        /// <summary>
        /// Copies only the stored values into a new array, in no set order, and drops both keys.
        /// </summary>
        public static implicit operator TO[](CacheStore<TA, TB, TO> cache)
        {
            return cache._cacheTa.Values.Select(cacheObject => cacheObject.C).ToArray();
        }

        public bool Add(IEnumerable<CacheObject<TA, TB, TO>> cacheObjects)
        {
            var added = false;
            foreach (var cacheObject in cacheObjects)
            {
                // A batch stops at the first object whose key is null or already taken and returns
                // false. The event still fires if any earlier object in the batch went in.
                if (cacheObject.A == null || !_cacheTa.TryAdd(cacheObject.A, cacheObject))
                {
                    if (added)
                        CacheStoreUpdated?.Invoke(this, EventArgs.Empty);
                    return false;
                }
                // If the second key clashes, the first-key entry just added is taken out again, so
                // neither map holds an object the other lacks.
                if (cacheObject.B == null || !_cacheTb.TryAdd(cacheObject.B, cacheObject))
                {
                    _cacheTa.TryRemove(cacheObject.A, out _);
                    if (added)
                        CacheStoreUpdated?.Invoke(this, EventArgs.Empty);
                    return false;
                }
                added = true;
            }
            // Raised once for the whole batch rather than once per object.
            CacheStoreUpdated?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool Any()
        {
            return _cacheTa.Any();
        }

        /// <summary>
        ///     Return an enumerator for iterating the inventory.
        /// </summary>
        /// <returns>the enumerator</returns>
        public IEnumerator<TO> GetEnumerator()
        {
            return _cacheTa.Values.Select(cacheObject => cacheObject.C).GetEnumerator();
        }

        /// <summary>
        ///     Tries to get a cache value by key.
        /// </summary>
        /// <param name="cacheTb">the key for which to get the value</param>
        /// <param name="cacheValue">the value that was retrieved</param>
        /// <returns>true on success</returns>
        public bool TryGetValue(TB cacheTb, out TO cacheValue)
        {
            // Looks up by name, which ignores case for CurrentGroups.
            CacheObject<TA, TB, TO> cacheObject;
            if (_cacheTb.TryGetValue(cacheTb, out cacheObject))
            {
                cacheValue = cacheObject.C;
                return true;
            }
            cacheValue = default;
            return false;
        }

        public bool TryGetValue(TA cacheTa, out TO cacheValue)
        {
            CacheObject<TA, TB, TO> cacheObject;
            if (_cacheTa.TryGetValue(cacheTa, out cacheObject))
            {
                cacheValue = cacheObject.C;
                return true;
            }
            cacheValue = default;
            return false;
        }

        /// <summary>
        ///     Removes a key from the cache.
        /// </summary>
        /// <param name="cacheTa">key to remove</param>
        /// <param name="cacheValue">returns the retrieved value</param>
        /// <returns>whether the removal succeeded or not</returns>
        public bool TryRemove(TA cacheTa, out TO cacheValue)
        {
            cacheValue = default;
            if (!_cacheTa.TryRemove(cacheTa, out var cacheObject))
            {
                return false;
            }
            // If the second-key entry is already gone, the first-key entry is put back and false
            // is returned, so a failed removal leaves the store as it was.
            if (!_cacheTb.TryRemove(cacheObject.B, out _))
            {
                _cacheTa.TryAdd(cacheTa, cacheObject);
                return false;
            }
            cacheValue = cacheObject.C;
            CacheStoreUpdated?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        ///     Removes a key from the cache.
        /// </summary>
        /// <param name="cacheTb">key to remove</param>
        /// <param name="cacheValue">returns the retrieved value</param>
        /// <returns>whether the removal succeeded or not</returns>
        public bool TryRemove(TB cacheTb, out TO cacheValue)
        {
            cacheValue = default;
            if (!_cacheTb.TryRemove(cacheTb, out var cacheObject))
            {
                return false;
            }
            // This mirrors removal by the first key: the second-key entry is restored if its
            // partner cannot be removed.
            if (!_cacheTa.TryRemove(cacheObject.A, out _))
            {
                _cacheTb.TryAdd(cacheTb, cacheObject);
                return false;
            }
            cacheValue = cacheObject.C;
            CacheStoreUpdated?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        ///     Determines whether a cache has a key.
        /// </summary>
        /// <param name="cacheTa">the key to search for</param>
        /// <returns>true if the key exists</returns>
        public bool Contains(TA cacheTa) => _cacheTa.ContainsKey(cacheTa);

        /// <summary>
        ///     Determines whether a cache has a key.
        /// </summary>
        /// <param name="cacheTb">the key to search for</param>
        /// <returns>true if the key exists</returns>
        public bool Contains(TB cacheTb) => _cacheTb.ContainsKey(cacheTb);

        /// <summary>
        ///     Adds a new key and value to the cache.
        /// </summary>
        /// <param name="a">the key to add</param>
        /// <param name="b">the second key to add</param>
        /// <param name="c">the value to add</param>
        /// <returns>whether the addition succeeded or not</returns>
        public bool Add(TA a, TB b, TO c)
        {
            return Add(new CacheObject<TA, TB, TO>(a, b, c));
        }

        /// <summary>
        ///     Adds a cache object to the cache.
        /// </summary>
        /// <param name="cacheObject">the object to add</param>
        /// <returns>whether the addition succeeded or not</returns>
        private bool Add(CacheObject<TA, TB, TO> cacheObject)
        {
            // Null keys are turned away here because ConcurrentDictionary throws on a null key.
            // The first-key entry is removed again if the second key is null or taken.
            if (cacheObject.A == null || !_cacheTa.TryAdd(cacheObject.A, cacheObject))
            {
                return false;
            }
            if (cacheObject.B == null || !_cacheTb.TryAdd(cacheObject.B, cacheObject))
            {
                _cacheTa.TryRemove(cacheObject.A, out _);
                return false;
            }
            CacheStoreUpdated?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }

    /// <summary>
    ///     A class representing a current group.
    /// </summary>
    [XmlRoot(ElementName = "CurrentGroup")]
    public class CurrentGroup : IEquatable<CurrentGroup>
    {
        /// <summary>
        ///     The Id of the group.
        /// </summary>
        private UUID _id;

        /// <summary>
        ///     The name of the group.
        /// </summary>
        [XmlElement(ElementName = "Name")]
        public string Name { get; init; }

        /// <summary>
        /// UUID is not written to XML directly; SerializableId carries it as text.
        /// </summary>
        [XmlIgnore]
        public UUID Id
        {
            get => _id;
            init => _id = value;
        }

        [XmlElement(ElementName = "Id")]
        public string SerializableId
        {
            // The "D" format writes the 36-character hyphenated form, which TryParse reads back on
            // load.
            get => _id.Guid.ToString("D");
            set
            {
                // An Id that does not parse makes loading fail instead of leaving a zero UUID.
                if (!UUID.TryParse(value, out UUID id))
                    throw new InvalidOperationException();
                _id = id;
            }
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build instances on load.
        /// </summary>
        [UsedImplicitly]
        public CurrentGroup()
        {
        }

        public CurrentGroup(string name, UUID id)
        {
            Name = name;
            Id = id;
        }

        /// <summary>
        /// Two groups are equal when their Ids match; the name is not compared.
        /// </summary>
        public bool Equals(CurrentGroup other)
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
            var item = obj as CurrentGroup;
            return !ReferenceEquals(item, null) && Equals(item);
        }

        public static bool operator ==(CurrentGroup a, CurrentGroup b)
        {
            // Two null references are equal, and null never equals an instance.
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(CurrentGroup a, CurrentGroup b) => !(a == b);
    }

    /// <summary>
    ///     A class representing the current groups.
    /// </summary>
    [Serializable]
    [XmlRoot(Namespace = "urn:corrade-currentgroups-schema", ElementName = "CurrentGroups")]
    [XmlInclude(typeof(CurrentGroup))]
    public class CurrentGroups : IDisposable
    {
        /// <summary>
        ///     Schema for the CurrentGroups.
        /// </summary>
        [XmlIgnore]
        public static readonly XmlSerializer XmlSerializer = new(typeof(CurrentGroups));

        /// <summary>
        /// Groups are keyed by UUID and by name, with names compared ordinally and ignoring case.
        /// "Foo" and "FOO" count as the same name, so adding the second one fails.
        /// </summary>
        private readonly CacheStore<UUID, string, CurrentGroup> _groupStore =
            new(new UUIDEqualityComparer(), new StringOrdinalIgnoreCaseEqualityComparer());

        public CurrentGroups()
        {
            // Changes to the store are passed on as CurrentGroupsUpdated. Dispose detaches this
            // handler.
            _groupStore.CacheStoreUpdated += GroupStore_CacheStoreUpdated;
        }

        [XmlElement(ElementName = "CurrentGroup")]
        public CurrentGroup[] CurrentGroup
        {
            // Builds a fresh array on each read, so changing the returned array does not change
            // the store.
            get
            {
                List<CurrentGroup> currentGroups = [];
                foreach (var group in _groupStore)
                {
                    currentGroups.Add(group);
                }
                return currentGroups.ToArray();
            }
            // Used when loading from XML. A group whose Id or name is already present is skipped
            // without error, because the result of Add is ignored.
            set
            {
                foreach (var group in value)
                {
                    _groupStore.Add(group.Id, group.Name, group);
                }
            }
        }

        [XmlElement(ElementName = "Count")]
        public int Count => _groupStore.Count;

        public void Dispose()
        {
            _groupStore.CacheStoreUpdated -= GroupStore_CacheStoreUpdated;
        }

        public event EventHandler CurrentGroupsUpdated;

        private void GroupStore_CacheStoreUpdated(object sender, EventArgs e)
        {
            CurrentGroupsUpdated?.Invoke(this, e);
        }

        /// <summary>
        ///     Adds a current group to the currer groups.
        /// </summary>
        /// <param name="obj">the current group object</param>
        /// <remarks>used exclusively by the deserializer</remarks>
        [UsedImplicitly]
        public void Add(object obj)
        {
            // Objects that are not CurrentGroup are ignored, and a duplicate Id or name is dropped
            // without error.
            if (obj is CurrentGroup currentGroup)
                _groupStore.Add(currentGroup.Id, currentGroup.Name, currentGroup);
        }

        /// <summary>
        ///     Adds a CurrentGroup to the current groups.
        /// </summary>
        /// <param name="group">the CurrentGroup to add</param>
        public bool Add(CurrentGroup group)
        {
            // Goes through the batch Add so the result reports whether the group was stored.
            return _groupStore.Add(new[] { new CacheObject<UUID, string, CurrentGroup>(group.Id, group.Name, group) });
        }

        /// <summary>
        ///     Adds a list of Corrade groups to the current groups.
        /// </summary>
        /// <param name="groups">the list of groups to add</param>
        public bool Add(IEnumerable<OpenMetaverse.Group> groups)
        {
            var currentGroupCacheObjects = new List<CacheObject<UUID, string, CurrentGroup>>();
            // Each Group becomes a CurrentGroup keyed by its ID and name, and the whole list is
            // added as one batch with one update event.
            foreach (var group in groups)
            {
                CacheObject<UUID, string, CurrentGroup> cacheObject = new(
                    group.ID, group.Name, new CurrentGroup(group.Name, group.ID));
                currentGroupCacheObjects.Add(cacheObject);
            }
            return _groupStore.Add(currentGroupCacheObjects);
        }

        /// <summary>
        ///     Adds a Corrade group to the current groups.
        /// </summary>
        /// <param name="group">the Corrade group to add</param>
        public bool Add(OpenMetaverse.Group group)
        {
            // Returns false if the ID or name is already present or either is null.
            return _groupStore.Add(group.ID, group.Name, new CurrentGroup(group.Name, group.ID));
        }

        /// <summary>
        ///     Adds CurrentGroups to the current groups.
        /// </summary>
        /// <param name="currentGroups">the CurrentGroups to add.</param>
        public bool Add(CurrentGroups currentGroups)
        {
            var cacheObjects = new List<CacheObject<UUID, string, CurrentGroup>>();
            // Reads the other collection through its snapshot array, so changes it receives while
            // this runs are not picked up.
            foreach (var group in currentGroups.CurrentGroup)
            {
                cacheObjects.Add(new CacheObject<UUID, string, CurrentGroup>(group.Id, group.Name, group));
            }
            return _groupStore.Add(cacheObjects);
        }

        /// <summary>
        ///     Tries to get the group object associated with a group name.
        /// </summary>
        /// <param name="groupName">the group name for which to get the group object</param>
        /// <param name="currentGroup">the group object</param>
        /// <returns>true on success</returns>
        public bool TryGetValue(string groupName, out CurrentGroup currentGroup) =>
            _groupStore.TryGetValue(groupName, out currentGroup);

        /// <summary>
        ///     Removes a group from the current groups.
        /// </summary>
        /// <param name="groupUUID">the group UUID to remove</param>
        /// <param name="currentGroup">returns the group that was removed</param>
        /// <returns>whether the group was removed or not</returns>
        public bool TryRemove(UUID groupUUID, out CurrentGroup currentGroup) =>
            _groupStore.TryRemove(groupUUID, out currentGroup);

        /// <summary>
        ///     Checks whether a group exists in the current groups.
        /// </summary>
        /// <param name="groupUUID">the group to check</param>
        /// <returns>true if the group exists</returns>
        public bool Contains(UUID groupUUID) => _groupStore.Contains(groupUUID);
    }
}
