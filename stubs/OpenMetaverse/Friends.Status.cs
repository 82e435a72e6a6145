// Part of the stand-in for the OpenMetaverse library: what the grid tells the agent about its
// friends: their names at login, their coming online and going offline, the rights they grant,
// the answers to the agent's friendship offers and the ends of friendships.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class FriendNamesEventArgs(Dictionary<UUID, string> names) : EventArgs
    {
        public Dictionary<UUID, string> Names { get; } = names;
    }

    public partial class FriendInfoEventArgs(FriendInfo friend) : EventArgs
    {
        public FriendInfo Friend { get; } = friend;
    }

    public partial class FriendshipResponseEventArgs(UUID agentID, string agentName, bool accepted, UUID sessionID)
        : EventArgs
    {
        public UUID AgentID { get; } = agentID;
        public string AgentName { get; } = agentName;
        public bool Accepted { get; } = accepted;
        public UUID SessionID { get; } = sessionID;
    }

    public partial class FriendshipTerminatedEventArgs(UUID agentID, string agentName) : EventArgs
    {
        public UUID AgentID { get; } = agentID;
        public string AgentName { get; } = agentName;
    }

    public partial class FriendsManager
    {
        private EventHandler<FriendNamesEventArgs> _friendNames;

        /// <summary>
        /// Raised after each login with the names of the agent's friends.
        /// </summary>
        public event EventHandler<FriendNamesEventArgs> FriendNames
        {
            add
            {
                if (_friendNames is null) Client.Network.LoginProgress += OnLoginProgress;
                _friendNames += value;
            }
            remove
            {
                _friendNames -= value;
                if (_friendNames is null) Client.Network.LoginProgress -= OnLoginProgress;
            }
        }

        public event EventHandler<FriendInfoEventArgs> FriendOnline;
        public event EventHandler<FriendInfoEventArgs> FriendOffline;
        public event EventHandler<FriendInfoEventArgs> FriendRightsUpdate;
        public event EventHandler<FriendshipResponseEventArgs> FriendshipResponse;
        public event EventHandler<FriendshipTerminatedEventArgs> FriendshipTerminated;

        private void OnLoginProgress(object sender, LoginProgressEventArgs e)
        {
            if (e.Status != LoginStatus.Success) return;
            Reply(() => _friendNames?.Invoke(this, new FriendNamesEventArgs(Agent.Friends
                .Select(friend => World.FindAgent(friend.Key)).Where(friend => friend is not null)
                .ToDictionary(friend => friend.Key, friend => $"{friend.FirstName} {friend.LastName}"))));
        }

        private FriendInfo Info(WorldAgent other)
        {
            var mine = Agent.Friends.FirstOrDefault(f => f.Key == other.Key)?.Rights ?? FriendRights.None;
            var theirs = other.Friends.FirstOrDefault(f => f.Key == Agent.Key)?.Rights ?? FriendRights.None;
            return new FriendInfo
            {
                UUID = other.Key, Name = $"{other.FirstName} {other.LastName}", MyFriendRights = mine,
                TheirFriendRights = theirs,
                IsOnline = (theirs & FriendRights.CanSeeOnline) != 0 && World.IsOnline(other.Key)
            };
        }

        internal void Presence(WorldAgent friend, bool online)
        {
            Reply(() => (online ? FriendOnline : FriendOffline)?.Invoke(this, new FriendInfoEventArgs(Info(friend))));
        }

        internal void RightsChanged(WorldAgent friend)
        {
            Reply(() => FriendRightsUpdate?.Invoke(this, new FriendInfoEventArgs(Info(friend))));
        }

        internal void Answered(WorldAgent other, bool accepted, UUID session)
        {
            Reply(() => FriendshipResponse?.Invoke(this,
                new FriendshipResponseEventArgs(other.Key, $"{other.FirstName} {other.LastName}", accepted, session)));
        }

        internal void Terminated(WorldAgent other)
        {
            Reply(() => FriendshipTerminated?.Invoke(this,
                new FriendshipTerminatedEventArgs(other.Key, $"{other.FirstName} {other.LastName}")));
        }
    }
}
