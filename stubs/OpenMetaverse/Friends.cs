// Part of the stand-in for the OpenMetaverse library: friendship offers and the rights the agent
// grants its friends, kept in the stand-in grid's world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class FriendshipOfferedEventArgs(UUID agentID, string agentName, UUID sessionID) : EventArgs
    {
        public UUID AgentID { get; } = agentID;
        public string AgentName { get; } = agentName;
        public UUID SessionID { get; } = sessionID;
    }

    public partial class FriendsManager
    {
        public event EventHandler<FriendshipOfferedEventArgs> FriendshipOffered;

        /// <summary>
        /// The friendship offers the agent has not answered: the offering agent and the offer's session.
        /// </summary>
        public LockingDictionary<UUID, UUID> FriendRequests
        {
            get
            {
                var requests = new LockingDictionary<UUID, UUID>();
                if (World is null || Agent is null) return requests;
                lock (World)
                    foreach (var offer in World.FriendOffers.Where(offer => offer.To == Agent.Key))
                        requests[offer.From] = offer.Session;
                return requests;
            }
        }

        /// <summary>
        /// Grants a friend the rights; the grid keeps them at once.
        /// </summary>
        public void GrantRights(UUID friendID, FriendRights rights)
        {
            if (!Client.Network.Connected) return;
            lock (World)
                if (Agent.Friends.FirstOrDefault(friend => friend.Key == friendID) is { } friend)
                    friend.Rights = rights;
        }

        internal void Offered(WorldFriendOffer offer, string name)
        {
            Reply(() => FriendshipOffered?.Invoke(this, new FriendshipOfferedEventArgs(offer.From, name, offer.Session)));
        }
    }
}

namespace OpenMetaverse.StandIn
{
    /// <summary>
    /// A friendship offered by one agent to another and not yet answered.
    /// </summary>
    public class WorldFriendOffer
    {
        public UUID From;
        public UUID To;
        public UUID Session;
    }

    public partial class World
    {
        public List<WorldFriendOffer> FriendOffers { get; } = new();
    }

    internal static class FriendHappenings
    {
        /// <summary>
        /// "friendshipoffer": the agent "from" offers friendship to the agent "to"; replies with the
        /// offer's session.
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            StandInGrid.Happenings["friendshipoffer"] = (grid, form) =>
            {
                var from = grid.AgentOf(form, "from");
                var to = grid.AgentOf(form, "to");
                if (to.Friends.Any(friend => friend.Key == from.Key))
                    throw new ArgumentException($"{from.FirstName} {from.LastName} is a friend already.");
                var offer = grid.World.FriendOffers.FirstOrDefault(o => o.From == from.Key && o.To == to.Key);
                if (offer is null)
                    grid.World.FriendOffers.Add(offer = new WorldFriendOffer
                        { From = from.Key, To = to.Key, Session = UUID.Random() });
                if (grid.TryGetClient(to.Key, out var client))
                    client.Friends.Offered(offer, $"{from.FirstName} {from.LastName}");
                return offer.Session.ToString();
            };
        }
    }
}
