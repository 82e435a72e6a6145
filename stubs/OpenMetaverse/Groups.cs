// Part of the stand-in for the OpenMetaverse library: the group actions and requests of the
// GroupManager, and the group data they hand out, answered from and applied to the stand-in
// grid's world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public enum GroupBanAction
    {
        Ban = 1,
        Unban = 2
    }

    public partial class GroupRole
    {
        public UUID ID { get; set; }
        public UUID GroupID { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public GroupPowers Powers { get; set; }
    }

    public partial struct GroupTitle
    {
        public string Title;
        public UUID RoleID;
        public bool Selected;
    }

    public partial class GroupNotice
    {
        public string Subject;
        public string Message;
        public UUID AttachmentID;
        public UUID OwnerID;
    }

    public partial class GroupProposal
    {
        public string VoteText;
        public int Quorum;
        public int Majority;
        public int Duration;
    }

    public partial class GroupAccountSummary
    {
        public int IntervalDays;
        public int CurrentInterval;
        public string StartDate;
        public int Balance;
    }

    public partial struct GroupNoticesListEntry
    {
        public UUID NoticeID;
        public DateTime Timestamp;
        public string FromName;
        public string Subject;
        public bool HasAttachment;
        public AssetType AssetType;
    }

    /// <summary>
    /// The land a group holds: its parcels by region and name, and their area.
    /// </summary>
    public partial class GroupLandInfo
    {
        public List<string> Parcels;
        public int TotalArea;
    }

    public partial class GroupOperationEventArgs(UUID groupID, UUID agentID, bool success) : EventArgs
    {
        public UUID GroupID { get; } = groupID;
        public UUID AgentID { get; } = agentID;
        public bool Success { get; } = success;
    }

    public partial class GroupCreatedReplyEventArgs(UUID groupID, bool success, string message) : EventArgs
    {
        public UUID GroupID { get; } = groupID;
        public bool Success { get; } = success;
        public string Message { get; } = message;
    }

    public partial class GroupRolesDataReplyEventArgs(UUID requestID, UUID groupID, Dictionary<UUID, GroupRole> roles)
        : EventArgs
    {
        public UUID RequestID { get; } = requestID;
        public UUID GroupID { get; } = groupID;
        public Dictionary<UUID, GroupRole> Roles { get; } = roles;
    }

    public partial class GroupRolesMembersReplyEventArgs(UUID requestID, UUID groupID,
        List<KeyValuePair<UUID, UUID>> rolesMembers) : EventArgs
    {
        public UUID RequestID { get; } = requestID;
        public UUID GroupID { get; } = groupID;
        public List<KeyValuePair<UUID, UUID>> RolesMembers { get; } = rolesMembers;
    }

    public partial class GroupTitlesReplyEventArgs(UUID requestID, UUID groupID, Dictionary<UUID, GroupTitle> titles)
        : EventArgs
    {
        public UUID RequestID { get; } = requestID;
        public UUID GroupID { get; } = groupID;
        public Dictionary<UUID, GroupTitle> Titles { get; } = titles;
    }

    public partial class GroupAccountSummaryReplyEventArgs(UUID groupID, GroupAccountSummary summary) : EventArgs
    {
        public UUID GroupID { get; } = groupID;
        public GroupAccountSummary Summary { get; } = summary;
    }

    public partial class GroupNoticesListReplyEventArgs(UUID groupID, List<GroupNoticesListEntry> notices) : EventArgs
    {
        public UUID GroupID { get; } = groupID;
        public List<GroupNoticesListEntry> Notices { get; } = notices;
    }

    public partial class GroupNoticeReplyEventArgs(UUID noticeID, InstantMessage notice) : EventArgs
    {
        public UUID NoticeID { get; } = noticeID;
        public InstantMessage Notice { get; } = notice;
    }

    public partial class BannedAgentsEventArgs(UUID groupID, Dictionary<UUID, DateTime> bannedAgents) : EventArgs
    {
        public UUID GroupID { get; } = groupID;
        public Dictionary<UUID, DateTime> BannedAgents { get; } = bannedAgents;
    }

    public partial class GroupBanActionEventArgs(UUID groupID, bool success, string error) : EventArgs
    {
        public UUID GroupID { get; } = groupID;
        public bool Success { get; } = success;
        public string Error { get; } = error;
    }

    public partial class GroupLandInfoReplyEventArgs(UUID groupID, GroupLandInfo land) : EventArgs
    {
        public UUID GroupID { get; } = groupID;
        public GroupLandInfo Land { get; } = land;
    }

    public partial class GroupManager
    {
        public event EventHandler<GroupOperationEventArgs> GroupJoinedReply;
        public event EventHandler<GroupOperationEventArgs> GroupLeaveReply;
        public event EventHandler<GroupOperationEventArgs> GroupMemberEjected;
        public event EventHandler<GroupCreatedReplyEventArgs> GroupCreatedReply;
        public event EventHandler<GroupRolesDataReplyEventArgs> GroupRoleDataReply;
        public event EventHandler<GroupRolesMembersReplyEventArgs> GroupRoleMembersReply;
        public event EventHandler<GroupTitlesReplyEventArgs> GroupTitlesReply;
        public event EventHandler<GroupAccountSummaryReplyEventArgs> GroupAccountSummaryReply;
        public event EventHandler<GroupNoticesListReplyEventArgs> GroupNoticesListReply;
        public event EventHandler<GroupNoticeReplyEventArgs> GroupNoticeReply;
        public event EventHandler<BannedAgentsEventArgs> BannedAgents;
        public event EventHandler<GroupLandInfoReplyEventArgs> GroupLandInfoReply;

        /// <summary>
        /// Changes the world at once, as the agent, in a group the agent is in.
        /// </summary>
        private void Act(UUID groupID, Action<WorldGroup> action)
        {
            if (!Client.Network.Connected) return;
            lock (World)
                if (World.FindGroup(groupID) is { } group && group.Member(Agent.Key) is not null)
                    action(group);
        }

        /// <summary>
        /// Answers a request about a group the agent is in.
        /// </summary>
        private void ReplyIn(UUID groupID, Action<WorldGroup> reply, bool later = false)
        {
            void Answer()
            {
                if (World.FindGroup(groupID) is { } group && group.Member(Agent.Key) is not null) reply(group);
            }

            if (later) ReplyLater(Answer);
            else Reply(Answer);
        }

        public void ActivateGroup(UUID groupID)
        {
            if (!Client.Network.Connected) return;
            lock (World)
                if (groupID == UUID.Zero || World.FindGroup(groupID)?.Member(Agent.Key) is not null)
                    Agent.ActiveGroup = groupID == UUID.Zero ? null : groupID.ToString();
        }

        public void ActivateTitle(UUID groupID, UUID roleID)
        {
            Act(groupID, group =>
            {
                if (group.Role(roleID) is { } role && group.InRole(Agent.Key, role))
                    group.Member(Agent.Key).Title = role.Title;
            });
        }

        public void RequestCreateGroup(Group group)
        {
            Reply(() =>
            {
                var created = World.CreateGroup(group, Agent.Key);
                GroupCreatedReply?.Invoke(this, created is null
                    ? new GroupCreatedReplyEventArgs(UUID.Zero, false, "The group name is taken.")
                    : new GroupCreatedReplyEventArgs(created.Key, true, "Group created."));
            });
        }

        /// <summary>
        /// Joins an open group, or one the agent is invited to.
        /// </summary>
        public void RequestJoinGroup(UUID groupID)
        {
            Reply(() =>
            {
                var group = World.FindGroup(groupID);
                var joined = group is not null && (group.Open || group.Invites.Any(invite => invite.Key == Agent.Key));
                if (joined) group.Join(Agent.Key);
                GroupJoinedReply?.Invoke(this, new GroupOperationEventArgs(groupID, Agent.Key, joined));
            });
        }

        public void LeaveGroup(UUID groupID)
        {
            Reply(() =>
            {
                var left = World.FindGroup(groupID)?.Leave(Agent.Key) ?? false;
                if (left && Agent.ActiveGroup == groupID.ToString()) Agent.ActiveGroup = null;
                GroupLeaveReply?.Invoke(this, new GroupOperationEventArgs(groupID, Agent.Key, left));
            });
        }

        /// <summary>
        /// Invites an agent to the group, in the given roles; the invitee gets the invitation as an
        /// instant message.
        /// </summary>
        public void Invite(UUID groupID, List<UUID> roles, UUID personkey)
        {
            Act(groupID, group =>
            {
                if (!group.Can(Agent.Key, GroupPowers.Invite) || World.FindAgent(personkey) is null) return;
                group.Invites.RemoveAll(invite => invite.Key == personkey);
                group.Invites.AddRange(roles.Select(role =>
                    new WorldInvite { ID = personkey.ToString(), Role = role.ToString() }));
                World.Deliver(new WorldMessage
                {
                    From = Agent.Key, FromName = $"{Agent.FirstName} {Agent.LastName}", To = personkey,
                    Message = $"You are invited to join {group.Name}.", Session = group.Key,
                    Dialog = InstantMessageDialog.GroupInvitation, Time = DateTime.UtcNow
                });
            });
        }

        public void EjectUser(UUID groupID, UUID memberID)
        {
            ReplyIn(groupID, group =>
            {
                var ejected = group.Can(Agent.Key, GroupPowers.Eject) && group.Member(memberID) is { Owner: false } &&
                              group.Leave(memberID);
                GroupMemberEjected?.Invoke(this, new GroupOperationEventArgs(groupID, memberID, ejected));
            });
        }

        public void CreateRole(UUID groupID, GroupRole role)
        {
            Act(groupID, group =>
            {
                if (!group.Can(Agent.Key, GroupPowers.CreateRole) || group.Role(role.ID) is not null) return;
                group.Roles.Add(new WorldRole
                {
                    ID = role.ID.ToString(), Name = role.Name, Title = role.Title, Description = role.Description,
                    Powers = role.Powers
                });
            });
        }

        public void DeleteRole(UUID groupID, UUID roleID)
        {
            Act(groupID, group =>
            {
                if (group.Can(Agent.Key, GroupPowers.DeleteRole) && roleID != UUID.Zero &&
                    roleID.ToString() != group.OwnerRole)
                    group.Roles.RemoveAll(role => role.Key == roleID);
            });
        }

        public void UpdateRole(GroupRole role)
        {
            Act(role.GroupID, group =>
            {
                if (!group.Can(Agent.Key, GroupPowers.ChangeActions) || group.Role(role.ID) is not { } updated) return;
                (updated.Name, updated.Title, updated.Description, updated.Powers) =
                    (role.Name, role.Title, role.Description, role.Powers);
            });
        }

        public void AddToRole(UUID groupID, UUID roleID, UUID memberID)
        {
            Act(groupID, group =>
            {
                if (group.Role(roleID) is not { } role || group.Member(memberID) is null ||
                    role.Members.Contains(memberID.ToString())) return;
                if (group.Can(Agent.Key, GroupPowers.AssignMember) ||
                    group.Can(Agent.Key, GroupPowers.AssignMemberLimited) && group.InRole(Agent.Key, role))
                    role.Members.Add(memberID.ToString());
            });
        }

        public void RemoveFromRole(UUID groupID, UUID roleID, UUID memberID)
        {
            Act(groupID, group =>
            {
                if (group.Role(roleID) is { } role && (group.Can(Agent.Key, GroupPowers.RemoveMember) ||
                                                       group.Can(Agent.Key, GroupPowers.AssignMember) ||
                                                       group.Can(Agent.Key, GroupPowers.AssignMemberLimited) &&
                                                       group.InRole(Agent.Key, role)))
                    role.Members.Remove(memberID.ToString());
            });
        }

        public UUID RequestGroupRoles(UUID groupID)
        {
            var requestID = UUID.Random();
            ReplyIn(groupID, group => GroupRoleDataReply?.Invoke(this, new GroupRolesDataReplyEventArgs(requestID,
                groupID, group.Roles.ToDictionary(role => role.Key, role => new GroupRole
                {
                    ID = role.Key, GroupID = groupID, Name = role.Name, Title = role.Title,
                    Description = role.Description, Powers = role.Powers
                }))), later: true);
            return requestID;
        }

        /// <summary>
        /// Answers each pair of a role and a member in it, the Everyone role for every member.
        /// </summary>
        public UUID RequestGroupRolesMembers(UUID groupID)
        {
            var requestID = UUID.Random();
            ReplyIn(groupID, group => GroupRoleMembersReply?.Invoke(this, new GroupRolesMembersReplyEventArgs(
                requestID, groupID, group.Members.SelectMany(member => group.RolesOf(member.Key)
                    .Select(role => new KeyValuePair<UUID, UUID>(role.Key, member.Key))).ToList())), later: true);
            return requestID;
        }

        /// <summary>
        /// The titles of the roles the agent is in; the one the agent wears is selected.
        /// </summary>
        public UUID RequestGroupTitles(UUID groupID)
        {
            var requestID = UUID.Random();
            ReplyIn(groupID, group =>
            {
                var worn = group.Member(Agent.Key).Title;
                var selected = group.RolesOf(Agent.Key).FirstOrDefault(role => role.Title == worn);
                GroupTitlesReply?.Invoke(this, new GroupTitlesReplyEventArgs(requestID, groupID,
                    group.RolesOf(Agent.Key).ToDictionary(role => role.Key,
                        role => new GroupTitle { Title = role.Title, RoleID = role.Key, Selected = role == selected })));
            }, later: true);
            return requestID;
        }

        /// <summary>
        /// The group's balance over the asked interval: the interval counts back from today in
        /// periods of the asked number of days.
        /// </summary>
        public void RequestGroupAccountSummary(UUID groupID, int intervalDays, int currentInterval)
        {
            ReplyIn(groupID, group =>
            {
                if (!group.Can(Agent.Key, GroupPowers.Accountable)) return;
                GroupAccountSummaryReply?.Invoke(this, new GroupAccountSummaryReplyEventArgs(groupID,
                    new GroupAccountSummary
                    {
                        IntervalDays = intervalDays, CurrentInterval = currentInterval, Balance = group.Balance,
                        StartDate = DateTime.UtcNow.Date.AddDays(-intervalDays * (currentInterval + 1))
                            .ToString("yyyy-MM-dd")
                    }));
            });
        }

        public void SendGroupNotice(UUID groupID, GroupNotice notice)
        {
            Act(groupID, group =>
            {
                if (!group.Can(Agent.Key, GroupPowers.SendNotices)) return;
                group.Notices.Add(new WorldNotice
                {
                    ID = UUID.Random().ToString(), From = Agent.ID, Subject = notice.Subject, Message = notice.Message,
                    Time = DateTime.UtcNow,
                    Attachment = Agent.Inventory.FirstOrDefault(item => item.Key == notice.AttachmentID)?.Copy(null)
                });
            });
        }

        public void RequestGroupNoticesList(UUID groupID)
        {
            ReplyIn(groupID, group => GroupNoticesListReply?.Invoke(this, new GroupNoticesListReplyEventArgs(groupID,
                group.Notices.Select(notice => new GroupNoticesListEntry
                {
                    NoticeID = notice.Key, Timestamp = notice.Time, Subject = notice.Subject,
                    FromName = World.FindAgent(UUID.Parse(notice.From)) is { } from
                        ? $"{from.FirstName} {from.LastName}"
                        : string.Empty,
                    HasAttachment = notice.Attachment is not null, AssetType = notice.Attachment?.Type ?? AssetType.Unknown
                }).ToList())));
        }

        /// <summary>
        /// Sends a notice of a group the agent is in as an instant message; its binary bucket holds
        /// whether it has an attachment, the attachment's type, the group and the attachment's name.
        /// </summary>
        public void RequestGroupNotice(UUID noticeID)
        {
            Reply(() =>
            {
                var group = World.Groups.FirstOrDefault(candidate => candidate.Member(Agent.Key) is not null &&
                                                                     candidate.Notices.Any(n => n.Key == noticeID));
                if (group?.Notices.First(n => n.Key == noticeID) is not { } notice) return;
                GroupNoticeReply?.Invoke(this, new GroupNoticeReplyEventArgs(noticeID, new InstantMessage
                {
                    FromAgentID = UUID.Parse(notice.From), ToAgentID = Agent.Key, IMSessionID = noticeID,
                    Dialog = InstantMessageDialog.GroupNotice, GroupIM = true, Timestamp = notice.Time,
                    Message = $"{notice.Subject}|{notice.Message}", BinaryBucket = notice.Bucket(group.Key)
                }));
            });
        }

        public void RequestBannedAgents(UUID groupID)
        {
            ReplyIn(groupID, group => BannedAgents?.Invoke(this, new BannedAgentsEventArgs(groupID,
                group.Bans.ToDictionary(ban => ban.Key, ban => ban.Time))));
        }

        /// <summary>
        /// Bans or unbans agents; the callback gets the outcome.
        /// </summary>
        public void RequestBanAction(UUID groupID, GroupBanAction action, UUID[] agents,
            EventHandler<GroupBanActionEventArgs> callback)
        {
            Reply(() =>
            {
                var group = World.FindGroup(groupID);
                if (group is null || !group.Can(Agent.Key, GroupPowers.GroupBanAccess))
                {
                    callback?.Invoke(this, new GroupBanActionEventArgs(groupID, false, "no ban rights in the group"));
                    return;
                }

                foreach (var agent in agents)
                {
                    group.Bans.RemoveAll(ban => ban.Key == agent);
                    if (action == GroupBanAction.Ban)
                        group.Bans.Add(new WorldBan { ID = agent.ToString(), Time = DateTime.UtcNow });
                }

                callback?.Invoke(this, new GroupBanActionEventArgs(groupID, true, string.Empty));
            });
        }

        public void StartProposal(UUID groupID, GroupProposal proposal)
        {
            Act(groupID, group =>
            {
                if (group.Can(Agent.Key, GroupPowers.StartProposal))
                    group.Proposals.Add(new WorldProposal
                    {
                        From = Agent.ID, Text = proposal.VoteText, Duration = proposal.Duration,
                        Majority = proposal.Majority, Quorum = proposal.Quorum, Time = DateTime.UtcNow
                    });
            });
        }

        public void RequestGroupLandInfo(UUID groupID)
        {
            ReplyIn(groupID, group => GroupLandInfoReply?.Invoke(this, new GroupLandInfoReplyEventArgs(groupID,
                new GroupLandInfo
                {
                    Parcels = group.Land.Select(land => $"{land.Region}/{land.Name}").ToList(),
                    TotalArea = group.Land.Sum(land => land.Area)
                })));
        }
    }

    public partial class AgentManager
    {
        /// <summary>
        /// The group the agent wears, or zero for none.
        /// </summary>
        public UUID ActiveGroup => Agent?.ActiveGroup is { } group ? UUID.Parse(group) : UUID.Zero;

        /// <summary>
        /// Silences or lets speak a member in a group's text or voice chat.
        /// </summary>
        public Task ModerateChatSessions(UUID sessionID, UUID memberID, string key, bool moderate,
            CancellationToken cancellationToken)
        {
            if (!_client.Network.Connected) return Task.CompletedTask;
            lock (World)
                if (World.FindGroup(sessionID) is { } group && group.Can(Agent.Key, GroupPowers.ModerateChat))
                    if (moderate) group.Silenced.Add($"{memberID}|{key}");
                    else group.Silenced.Remove($"{memberID}|{key}");
            return Task.CompletedTask;
        }
    }

    public partial class NetworkManager
    {
        public int MaxAgentGroups => Grid?.World.MaxAgentGroups ?? -1;
    }
}
