// Part of the stand-in for the OpenMetaverse library: the grid-side happenings between friends:
// an agent answers a friendship offered to it ("friendshipanswer": agent, to, accept), ends a
// friendship ("friendshipend": agent, friend), grants a friend rights ("friendrights": agent,
// friend, rights) or comes online or goes offline ("presence": agent, online).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace OpenMetaverse.StandIn
{
    internal static class FriendStatusHappenings
    {
        [ModuleInitializer]
        internal static void Register()
        {
            StandInGrid.Happenings["friendshipanswer"] = Answer;
            StandInGrid.Happenings["friendshipend"] = End;
            StandInGrid.Happenings["friendrights"] = Rights;
            StandInGrid.Happenings["presence"] = Presence;
        }

        private static bool Flag(IDictionary<string, string> form, string field) =>
            form.TryGetValue(field, out var value) && bool.TryParse(value, out var flag)
                ? flag
                : throw new ArgumentException($"No {field}=true|false given.");

        /// <summary>
        /// The agent takes or refuses the friendship "to" offered it; taken, both are friends who
        /// see each other online.
        /// </summary>
        private static string Answer(StandInGrid grid, IDictionary<string, string> form)
        {
            var agent = grid.AgentOf(form, "agent");
            var offerer = grid.AgentOf(form, "to");
            var accepted = Flag(form, "accept");
            var offer = grid.World.FriendOffers.FirstOrDefault(o => o.From == offerer.Key && o.To == agent.Key) ??
                        throw new ArgumentException($"{offerer.FirstName} {offerer.LastName} offered no friendship.");
            grid.World.FriendOffers.Remove(offer);
            if (accepted)
            {
                agent.Friends.Add(new WorldFriend { ID = offerer.ID, Rights = FriendRights.CanSeeOnline });
                offerer.Friends.Add(new WorldFriend { ID = agent.ID, Rights = FriendRights.CanSeeOnline });
            }

            if (grid.TryGetClient(offerer.Key, out var client)) client.Friends.Answered(agent, accepted, offer.Session);
            return accepted.ToString();
        }

        private static WorldFriend FriendOf(WorldAgent agent, WorldAgent friend) =>
            agent.Friends.FirstOrDefault(f => f.Key == friend.Key) ??
            throw new ArgumentException($"{friend.FirstName} {friend.LastName} is no friend of {agent.FirstName}.");

        private static string End(StandInGrid grid, IDictionary<string, string> form)
        {
            var agent = grid.AgentOf(form, "agent");
            var friend = grid.AgentOf(form, "friend");
            agent.Friends.Remove(FriendOf(agent, friend));
            friend.Friends.RemoveAll(f => f.Key == agent.Key);
            if (grid.TryGetClient(friend.Key, out var client)) client.Friends.Terminated(agent);
            return string.Empty;
        }

        /// <summary>
        /// "rights" is a comma-separated list of FriendRights, or None.
        /// </summary>
        private static string Rights(StandInGrid grid, IDictionary<string, string> form)
        {
            var agent = grid.AgentOf(form, "agent");
            var friend = grid.AgentOf(form, "friend");
            if (!form.TryGetValue("rights", out var text) || !Enum.TryParse<FriendRights>(text, true, out var rights))
                throw new ArgumentException("No rights given.");
            FriendOf(agent, friend).Rights = rights;
            if (grid.TryGetClient(friend.Key, out var client)) client.Friends.RightsChanged(agent);
            return rights.ToString();
        }

        /// <summary>
        /// The friends the agent lets see it online hear of it.
        /// </summary>
        private static string Presence(StandInGrid grid, IDictionary<string, string> form)
        {
            var agent = grid.AgentOf(form, "agent");
            var online = Flag(form, "online");
            agent.Online = online;
            grid.World.SetOnline(agent, online);
            foreach (var friend in agent.Friends.Where(f => (f.Rights & FriendRights.CanSeeOnline) != 0))
                if (grid.TryGetClient(friend.Key, out var client))
                    client.Friends.Presence(agent, online);
            return online.ToString();
        }
    }
}
