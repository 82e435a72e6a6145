// Part of the stand-in for the OpenMetaverse library: the grid telling the agent of avatars joining
// and leaving the group chats and conferences it is in; and the happenings "chatsessionjoin" and
// "chatsessionleave" (agent, session) through which another avatar does so.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class ChatSessionMemberAddedEventArgs(UUID sessionID, UUID agentID) : EventArgs
    {
        public UUID SessionID { get; } = sessionID;
        public UUID AgentID { get; } = agentID;
    }

    public partial class ChatSessionMemberLeftEventArgs(UUID sessionID, UUID agentID) : EventArgs
    {
        public UUID SessionID { get; } = sessionID;
        public UUID AgentID { get; } = agentID;
    }

    public partial class AgentManager
    {
        public event EventHandler<ChatSessionMemberAddedEventArgs> ChatSessionMemberAdded;
        public event EventHandler<ChatSessionMemberLeftEventArgs> ChatSessionMemberLeft;

        internal void SessionMember(UUID session, UUID agent, bool joined)
        {
            Reply(() =>
            {
                if (joined) ChatSessionMemberAdded?.Invoke(this, new ChatSessionMemberAddedEventArgs(session, agent));
                else ChatSessionMemberLeft?.Invoke(this, new ChatSessionMemberLeftEventArgs(session, agent));
            });
        }
    }
}

namespace OpenMetaverse.StandIn
{
    internal static class SessionHappenings
    {
        [ModuleInitializer]
        internal static void Register()
        {
            StandInGrid.Happenings["chatsessionjoin"] = (grid, form) => Change(grid, form, true);
            StandInGrid.Happenings["chatsessionleave"] = (grid, form) => Change(grid, form, false);
        }

        /// <summary>
        /// The members of the session logged in hear of the change.
        /// </summary>
        private static string Change(StandInGrid grid, IDictionary<string, string> form, bool joined)
        {
            var agent = grid.AgentOf(form, "agent");
            var session = form.TryGetValue("session", out var id) && UUID.TryParse(id, out var key)
                ? grid.World.Sessions.FirstOrDefault(s => s.ID == key)
                : null;
            if (session is null) throw new ArgumentException($"No session {id}.");
            if (joined == session.Members.Contains(agent.Key))
                throw new ArgumentException($"{agent.FirstName} {agent.LastName} is {(joined ? "already" : "not")} in the session.");
            if (joined) session.Members.Add(agent.Key);
            else session.Members.Remove(agent.Key);
            foreach (var member in session.Members.Append(agent.Key).Distinct())
                if (grid.TryGetClient(member, out var client) && member != agent.Key)
                    client.Self.SessionMember(session.ID, agent.Key, joined);
            return session.Members.Count.ToString();
        }
    }
}
