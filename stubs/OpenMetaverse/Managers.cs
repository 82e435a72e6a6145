// Part of the stand-in for the OpenMetaverse library: the managers that ask the stand-in grid about
// groups, avatars, friends and regions. Each request is answered from the world by raising its
// event from another thread, as a reply from the grid would arrive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public abstract class StandInManager
    {
        protected StandInManager(GridClient client)
        {
            Client = client;
        }

        protected GridClient Client { get; }
        protected World World => Client.Network.Grid?.World;
        protected WorldAgent Agent => Client.Network.Agent;

        /// <summary>
        /// Answers a request from the world once connected; nothing answers while logged out.
        /// </summary>
        protected void Reply(Action reply)
        {
            if (!Client.Network.Connected) return;
            Task.Run(() =>
            {
                lock (World) reply();
            });
        }

        /// <summary>
        /// Answers a request whose reply carries the request's key a moment later, as a grid's reply
        /// would, so that the caller has stored the key its handler compares by then.
        /// </summary>
        protected void ReplyLater(Action reply) => Task.Delay(10).ContinueWith(_ => Reply(reply));

        /// <summary>
        /// Raises an event from another thread without holding the world, for the events whose
        /// handlers go on to ask the grid and wait for its answers.
        /// </summary>
        protected void Raise(Action raise)
        {
            if (!Client.Network.Connected) return;
            Task.Run(raise);
        }
    }

    public partial class CurrentGroupsEventArgs(Dictionary<UUID, Group> groups) : EventArgs
    {
        public Dictionary<UUID, Group> Groups { get; } = groups;
    }

    public partial class GroupMembersReplyEventArgs(UUID requestID, UUID groupID, Dictionary<UUID, GroupMember> members)
        : EventArgs
    {
        public UUID RequestID { get; } = requestID;
        public UUID GroupID { get; } = groupID;
        public Dictionary<UUID, GroupMember> Members { get; } = members;
    }

    public partial class GroupProfileEventArgs(Group group) : EventArgs
    {
        public Group Group { get; } = group;
    }

    public partial class GroupNamesEventArgs(Dictionary<UUID, string> groupNames) : EventArgs
    {
        public Dictionary<UUID, string> GroupNames { get; } = groupNames;
    }

    public partial class GroupManager(GridClient client) : StandInManager(client)
    {
        public event EventHandler<CurrentGroupsEventArgs> CurrentGroups;
        public event EventHandler<GroupMembersReplyEventArgs> GroupMembersReply;
        public event EventHandler<GroupProfileEventArgs> GroupProfile;
        public event EventHandler<GroupNamesEventArgs> GroupNamesReply;

        public void RequestCurrentGroups()
        {
            Reply(() => CurrentGroups?.Invoke(this, new CurrentGroupsEventArgs(World.Groups
                .Where(group => group.Member(Agent.Key) is not null)
                .ToDictionary(group => group.Key, group => group.ToGroup(World, Agent.Key)))));
        }

        public UUID RequestGroupMembers(UUID groupID)
        {
            var requestID = UUID.Random();
            ReplyLater(() =>
            {
                if (World.FindGroup(groupID) is not { } group) return;
                GroupMembersReply?.Invoke(this, new GroupMembersReplyEventArgs(requestID, groupID,
                    group.Members.ToDictionary(member => member.Key, member => new GroupMember(member.Key)
                    {
                        Title = member.Title, IsOwner = member.Owner, Powers = group.PowersOf(member.Key),
                        OnlineStatus = World.IsOnline(member.Key) ? "Online" : "Offline"
                    })));
            });
            return requestID;
        }

        public void RequestGroupProfile(UUID groupID)
        {
            Reply(() =>
            {
                if (World.FindGroup(groupID) is { } group)
                    GroupProfile?.Invoke(this, new GroupProfileEventArgs(group.ToGroup(World, Agent.Key)));
            });
        }

        public void RequestGroupName(UUID groupID)
        {
            Reply(() =>
            {
                if (World.FindGroup(groupID) is { } group)
                    GroupNamesReply?.Invoke(this,
                        new GroupNamesEventArgs(new Dictionary<UUID, string> { { group.Key, group.Name } }));
            });
        }
    }

    public partial class UUIDNameReplyEventArgs(Dictionary<UUID, string> names) : EventArgs
    {
        public Dictionary<UUID, string> Names { get; } = names;
    }

    public partial class AvatarManager(GridClient client) : StandInManager(client)
    {
        public event EventHandler<UUIDNameReplyEventArgs> UUIDNameReply;

        /// <summary>
        /// Only the keys of agents in the world are answered.
        /// </summary>
        public void RequestAvatarNames(List<UUID> ids)
        {
            Reply(() =>
            {
                var names = ids.Distinct().Select(World.FindAgent).Where(agent => agent is not null)
                    .ToDictionary(agent => agent.Key, agent => $"{agent.FirstName} {agent.LastName}");
                if (names.Count != 0) UUIDNameReply?.Invoke(this, new UUIDNameReplyEventArgs(names));
            });
        }
    }

    public partial class FriendsManager(GridClient client) : StandInManager(client)
    {
        public event EventHandler<FriendFoundReplyEventArgs> FriendFoundReply;

        /// <summary>
        /// The agent's friends as the grid last told them, refreshed at each read.
        /// </summary>
        public LockingDictionary<UUID, FriendInfo> FriendList
        {
            get
            {
                var list = new LockingDictionary<UUID, FriendInfo>();
                if (World is null || Agent is null) return list;
                lock (World)
                    foreach (var friend in Agent.Friends)
                    {
                        var other = World.FindAgent(friend.Key);
                        if (other is null) continue;
                        var theirs = other.Friends.FirstOrDefault(f => f.Key == Agent.Key)?.Rights ?? FriendRights.None;
                        list[other.Key] = new FriendInfo
                        {
                            UUID = other.Key, Name = $"{other.FirstName} {other.LastName}",
                            MyFriendRights = friend.Rights, TheirFriendRights = theirs,
                            IsOnline = (theirs & FriendRights.CanSeeOnline) != 0 && World.IsOnline(other.Key)
                        };
                    }

                return list;
            }
        }

        /// <summary>
        /// Answered only for an online friend who lets the agent see them on the map.
        /// </summary>
        public void MapFriend(UUID friendID)
        {
            // Raised without holding the world: what the reply starts goes on to ask the grid.
            Raise(() =>
            {
                FriendFoundReplyEventArgs found = null;
                lock (World)
                    if (FriendList.TryGetValue(friendID, out var info) && info.CanSeeThemOnMap && info.IsOnline &&
                        World.FindAgent(friendID) is { } friend && World.FindRegion(friend.Region) is { } region)
                        found = new FriendFoundReplyEventArgs(friendID, region.Handle, friend.Position);
                if (found is not null) FriendFoundReply?.Invoke(this, found);
            });
        }
    }

    public partial struct GridRegion
    {
        public string Name;
        public ulong RegionHandle;
        public UUID RegionID;
        public int X;
        public int Y;
    }

    public partial class GridRegionEventArgs(GridRegion region) : EventArgs
    {
        public GridRegion Region { get; } = region;
    }

    public partial class GridManager(GridClient client) : StandInManager(client)
    {
        public event EventHandler<GridRegionEventArgs> GridRegion;

        public void RequestMapRegion(string regionName)
        {
            Reply(() => Raise(World.FindRegion(regionName)));
        }

        public void RequestMapRegion(ulong regionHandle)
        {
            Reply(() => Raise(World.Regions.FirstOrDefault(region => region.Handle == regionHandle)));
        }

        private void Raise(WorldRegion region)
        {
            if (region is null) return;
            GridRegion?.Invoke(this, new GridRegionEventArgs(new GridRegion
            {
                Name = region.Name, RegionHandle = region.Handle, RegionID = region.Key, X = (int)region.X,
                Y = (int)region.Y, MapImageID = World.MapImage(region)
            }));
        }
    }
}
