using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Serialization;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Cache
{
    /// <summary>
    /// Cache of group memberships keyed first by agent UUID and then by group UUID, so one agent
    /// can hold one entry per group.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "GroupMembers", Namespace = "urn:corrade-groupmembers-schema")]
    [XmlInclude(typeof(GroupMember))]
    public class GroupMembers
    {
        [XmlIgnore] public static readonly XmlSerializer XmlSerializer = new XmlSerializer(typeof(GroupMembers));
        /// <summary>
        /// The outer key is the member's Id (the agent) and the inner key is GroupId, so Get and
        /// IsMemberInGroup look up the agent first and then the group.
        /// </summary>
        private readonly ConcurrentDictionary<UUID, ConcurrentDictionary<UUID, GroupMember>> _members = new ConcurrentDictionary<UUID, ConcurrentDictionary<UUID, GroupMember>>();

        [XmlElement(ElementName = "GroupMember")]
        public GroupMember[] GroupMember
        {
            // Flattens every agent's per-group entries into one array for XML, so an agent in
            // three groups yields three elements.
            get
            {
                var groupMembers = new List<GroupMember>();
                foreach (var groupMember in _members)
                {
                    groupMembers.AddRange(groupMember.Value.Values);
                }
                return groupMembers.ToArray();
            }
            set
            {
                // A null array from the serializer leaves the cache unchanged rather than clearing
                // it.
                if (value is null)
                    return;
                foreach (var groupMember in value)
                {
                    // Loading from XML keeps whatever entry is already cached for the same agent
                    // and group, because TryAdd never overwrites, and it raises no update event.
                    if (!_members.TryGetValue(groupMember.Id, out var innerCache))
                    {
                        _members.TryAdd(groupMember.Id, new ConcurrentDictionary<UUID, GroupMember>(new[]
                        {
                            new KeyValuePair<UUID, GroupMember>(groupMember.GroupId, groupMember)
                        }));
                        continue;
                    }
                    innerCache.TryAdd(groupMember.GroupId, groupMember);
                }
            }
        }

        /// <summary>
        /// This counts distinct agents, not memberships: one agent in two groups counts as 1.
        /// </summary>
        [XmlElement(ElementName = "Count")]
        public int Count => _members.Count;

        public event EventHandler GroupMembersUpdated;

        [UsedImplicitly]
        public void Add(object obj)
        {
            // Anything that is not a GroupMember is ignored without an event.
            if (obj is not GroupMember groupMember) return;
            // Between TryGetValue and TryAdd another thread may add the same agent; TryAdd then
            // returns false, this member is dropped, and the event still fires.
            if (!_members.TryGetValue(groupMember.Id, out var innerCache))
            {
                _members.TryAdd(groupMember.Id, new ConcurrentDictionary<UUID, GroupMember>(new[]
                {
                    new KeyValuePair<UUID, GroupMember>(groupMember.GroupId, groupMember)
                }));
                GroupMembersUpdated?.Invoke(this, EventArgs.Empty);
                return;
            }
            // An existing entry for the same group is kept, and the event fires only when a new
            // group entry was actually added.
            var updated = innerCache.TryAdd(groupMember.GroupId, groupMember);
            if (updated)
            {
                GroupMembersUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        ///     Adds a specific set of group members to the cache
        /// </summary>
        /// <param name="groupMembers">the set of group members to add</param>
        public void Add(GroupMembers groupMembers)
        {
            // Unlike Add(object), entries already cached for the same agent and group are replaced
            // with the incoming member.
            foreach (var groupMember in groupMembers.GroupMember)
            {
                if (!_members.TryGetValue(groupMember.Id, out var innerCache))
                {
                    _members.TryAdd(groupMember.Id, new ConcurrentDictionary<UUID, GroupMember>(new[]
                    {
                        new KeyValuePair<UUID, GroupMember>(groupMember.GroupId, groupMember)
                    }));
                    continue;
                }
                innerCache.AddOrUpdate(groupMember.GroupId, groupMember, (old, @new) => groupMember);
            }
            // Raised once for the whole batch, even when the batch was empty.
            GroupMembersUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Gets the specified group member.
        /// </summary>
        /// <param name="groupUUID">the group</param>
        /// <param name="agentUUID">the agent</param>
        /// <param name="member">the returned group member</param>
        /// <returns>true if the member was fount</returns>
        public bool Get(UUID groupUUID, UUID agentUUID, out GroupMember member)
        {
            member = null;
            // The out value stays null when either the agent or the group is not cached.
            return _members.TryGetValue(agentUUID, out var innerCache) && innerCache.TryGetValue(groupUUID, out member);
        }

        /// <summary>
        ///     Adds a group member to the cache.
        /// </summary>
        /// <param name="groupMember">the group member object</param>
        /// <returns>true if the group member was added</returns>
        public bool Add(GroupMember groupMember)
        {
            // Returns false only when another thread added the same agent first, in which case
            // this member is not stored.
            if (!_members.TryGetValue(groupMember.Id, out var member))
            {
                var result = _members.TryAdd(groupMember.Id, new ConcurrentDictionary<UUID, GroupMember>(new[]
                {
                    new KeyValuePair<UUID, GroupMember>(groupMember.GroupId, groupMember)
                }));
                if (result)
                {
                    GroupMembersUpdated?.Invoke(this, EventArgs.Empty);
                }
                return result;
            }
            // Replaces any cached entry for the same group, so the event fires and true is
            // returned even when nothing changed.
            member.AddOrUpdate(groupMember.GroupId, groupMember, (old, @new) => groupMember);
            GroupMembersUpdated?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        ///     Removes a group member from the cache.
        /// </summary>
        /// <param name="groupMember">the group member object</param>
        /// <returns>true if the group member was removed</returns>
        public bool Remove(GroupMember groupMember)
        {
            // Only the agent's entry for this group is removed; the agent key stays, even with an
            // empty inner dictionary, so Count does not drop.
            if (!_members.TryGetValue(groupMember.Id, out var member))
            {
                return false;
            }
            if (!member.TryRemove(groupMember.GroupId, out _))
            {
                return false;
            }
            GroupMembersUpdated?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        ///     Checks if an agent is a group member in the group.
        /// </summary>
        /// <param name="agentUUID">the agent to check</param>
        /// <param name="groupUUID">the group to check against</param>
        /// <returns>true if the agent is a member of the group</returns>
        public bool IsMemberInGroup(UUID agentUUID, UUID groupUUID)
        {
            return _members.TryGetValue(agentUUID, out var groupMember) && groupMember.ContainsKey(groupUUID);
        }

        /// <summary>
        ///     Updates a group member online status.
        /// </summary>
        /// <param name="agentUUID">the agent whose online status is to be updated</param>
        /// <param name="groupUUID">the group of the member to update</param>
        /// <param name="online">the online status</param>
        public void UpdateOnlineStatus(UUID agentUUID, UUID groupUUID, string online)
        {
            // An agent or group that is not cached is ignored without an event, so status updates
            // never create entries.
            if (!_members.TryGetValue(agentUUID, out var member))
            {
                return;
            }
            if (!member.TryGetValue(groupUUID, out var groupMember))
            {
                return;
            }
            // Changes the cached instance in place, so any reference already returned by Get sees
            // the new status.
            groupMember.Online = online;
            GroupMembersUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
