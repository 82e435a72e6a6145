// Part of the stand-in for the OpenMetaverse library: the instant messages, group chats and
// conferences of the agent, and its offline messages, kept in the stand-in grid's world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class InstantMessage
    {
        public uint ParentEstateID;
    }

    public partial struct ChatSessionMember
    {
        public UUID AvatarKey;
        public bool IsModerator;
        public bool MuteText;
    }

    public partial class GroupChatJoinedEventArgs(UUID sessionID, string sessionName, UUID tmpSessionID, bool success)
        : EventArgs
    {
        public UUID SessionID { get; } = sessionID;
        public string SessionName { get; } = sessionName;
        public UUID TmpSessionID { get; } = tmpSessionID;
        public bool Success { get; } = success;
    }

    public partial class AgentManager
    {
        public event EventHandler<InstantMessageEventArgs> IM;
        public event EventHandler<GroupChatJoinedEventArgs> GroupChatJoined;

        /// <summary>
        /// The group chats and conferences the agent is in, by session, with their members.
        /// </summary>
        public LockingDictionary<UUID, List<ChatSessionMember>> GroupChatSessions
        {
            get
            {
                var sessions = new LockingDictionary<UUID, List<ChatSessionMember>>();
                if (World is null || Agent is null) return sessions;
                lock (World)
                    foreach (var session in World.Sessions.Where(session => session.Members.Contains(Agent.Key)))
                        sessions[session.ID] = session.Members.Select(member => new ChatSessionMember
                            { AvatarKey = member, IsModerator = member == session.Moderator }).ToList();
                return sessions;
            }
        }

        public void InstantMessage(InstantMessage im)
        {
            InstantMessage(im.FromAgentName, im.ToAgentID, im.Message, im.IMSessionID, im.Dialog, im.Offline,
                im.Position, im.RegionID, im.BinaryBucket);
        }

        /// <summary>
        /// Says a message in a group chat or conference the agent is in.
        /// </summary>
        public void InstantMessageGroup(UUID sessionID, string message)
        {
            if (!_client.Network.Connected) return;
            lock (World)
                if (World.Sessions.Any(session => session.ID == sessionID && session.Members.Contains(AgentID)))
                    World.Deliver(new WorldMessage
                    {
                        From = AgentID, FromName = Name, To = sessionID, Message = message, Session = sessionID,
                        Dialog = InstantMessageDialog.SessionSend, Time = DateTime.UtcNow
                    });
        }

        /// <summary>
        /// Starts a conference with the participants the world knows, named after the agent.
        /// </summary>
        public Task StartIMConference(List<UUID> participants, UUID tmpSessionID, CancellationToken cancellationToken)
        {
            Reply(() =>
            {
                var members = participants.Where(id => id != AgentID && World.FindAgent(id) is not null)
                    .Distinct().ToList();
                var session = new WorldSession { ID = UUID.Random(), Name = Name, Moderator = AgentID };
                if (members.Count != 0)
                {
                    session.Members.AddRange(members.Prepend(AgentID));
                    World.Sessions.Add(session);
                }

                GroupChatJoined?.Invoke(this,
                    new GroupChatJoinedEventArgs(session.ID, session.Name, tmpSessionID, members.Count != 0));
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Joins the chat of a group the agent is in and may chat in; the session is keyed by the group.
        /// </summary>
        public void RequestJoinGroupChat(UUID groupID)
        {
            Reply(() =>
            {
                var group = World.FindGroup(groupID);
                var joined = group is not null && group.Can(AgentID, GroupPowers.JoinChat);
                if (joined)
                {
                    var session = World.Sessions.FirstOrDefault(s => s.ID == groupID);
                    if (session is null) World.Sessions.Add(session = new WorldSession { ID = groupID, Name = group.Name });
                    if (!session.Members.Contains(AgentID)) session.Members.Add(AgentID);
                }

                GroupChatJoined?.Invoke(this, new GroupChatJoinedEventArgs(groupID, group?.Name, groupID, joined));
            });
        }

        /// <summary>
        /// Hands over the messages kept for the agent while it was offline; the grid then drops them.
        /// </summary>
        public Task RetrieveInstantMessages(CancellationToken cancellationToken)
        {
            if (!_client.Network.Connected) return Task.CompletedTask;
            List<WorldMessage> messages;
            lock (World)
            {
                messages = World.Offline.Where(message => message.To == AgentID).ToList();
                World.Offline.RemoveAll(messages.Contains);
            }

            Reply(() =>
            {
                foreach (var message in messages)
                    IM?.Invoke(this, new InstantMessageEventArgs(new InstantMessage
                    {
                        FromAgentID = message.From, FromAgentName = message.FromName, ToAgentID = AgentID,
                        Message = message.Message, IMSessionID = message.Session, Dialog = message.Dialog,
                        Timestamp = message.Time, Offline = InstantMessageOnline.Offline,
                        BinaryBucket = Utils.EmptyBytes
                    }, _client.Network.CurrentSim));
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Answers a script dialog: the button's label is said on the dialog's channel.
        /// </summary>
        public void ReplyToScriptDialog(int channel, int buttonIndex, string buttonLabel, UUID objectID)
        {
            if (!_client.Network.Connected) return;
            World.Say(new WorldChat
            {
                From = AgentID, FromName = Name, Region = Agent.Region, Channel = channel, Message = buttonLabel,
                Type = ChatType.Normal, Position = SimPosition, Time = DateTime.UtcNow
            });
        }
    }
}

namespace OpenMetaverse.StandIn
{
    /// <summary>
    /// A group chat (keyed by its group) or a conference, with its members.
    /// </summary>
    public class WorldSession
    {
        public UUID ID;
        public string Name;
        public UUID Moderator;
        public List<UUID> Members = new();
    }

    public partial class World
    {
        public List<WorldSession> Sessions { get; } = new();

        /// <summary>
        /// Messages kept for agents until they fetch their offline messages.
        /// </summary>
        public List<WorldMessage> Offline { get; } = new();
    }

    internal static class CommunicationHappenings
    {
        /// <summary>
        /// "offlinemessage": the agent "from" leaves "message" for the agent "to"; replies with the
        /// number of messages kept for "to".
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            StandInGrid.Happenings["offlinemessage"] = (grid, form) =>
            {
                var from = grid.AgentOf(form, "from");
                var to = grid.AgentOf(form, "to");
                grid.World.Offline.Add(new WorldMessage
                {
                    From = from.Key, FromName = $"{from.FirstName} {from.LastName}", To = to.Key,
                    Message = form.TryGetValue("message", out var message) ? message : string.Empty,
                    Dialog = InstantMessageDialog.MessageFromAgent, Time = DateTime.UtcNow
                });
                return grid.World.Offline.Count(kept => kept.To == to.Key).ToString();
            };
        }
    }
}
