using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

/// <summary>
/// Requests to the grid about groups: membership, powers, roles, bans, notices, land and chat.
/// </summary>
public static partial class Services
{
    /// <summary>
    /// Whether the agent is a member of the group.
    /// </summary>
    public static async Task<bool> AgentInGroup(this Corrade corrade, UUID agentUUID, UUID groupUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (succeeded, members) = await GetGroupMembers(corrade, groupUUID, millisecondsTimeout, cancellationToken);
        return succeeded && members.ContainsKey(agentUUID);
    }

    /// <summary>
    /// Whether the agent holds all the given powers in the group.
    /// </summary>
    public static async Task<bool> HaveGroupPowers(this Corrade corrade, UUID groupUUID, GroupPowers powers,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (succeeded, group) = await RequestGroup(corrade, groupUUID, millisecondsTimeout, cancellationToken);
        return succeeded && ((GroupPowers)group.Powers & powers) == powers;
    }

    /// <summary>
    /// The group's members as the member cache holds them, with their names; members that the
    /// cache does not hold yet are added to it first.
    /// </summary>
    public static async Task<(bool, IEnumerable<Cache.GroupMember>)> GetCachedGroupMembers(this Corrade corrade,
        UUID groupUUID, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (succeeded, members) = await GetGroupMembers(corrade, groupUUID, millisecondsTimeout, cancellationToken);
        if (!succeeded) return (false, null);
        List<Cache.GroupMember> Current() => corrade.GroupMemberCache.GetGroupMembers(groupUUID)
            .Where(member => members.ContainsKey(member.Id)).ToList();
        var cached = Current();
        if (cached.Count == members.Count) return (true, cached);
        await corrade.GroupMemberCache.Add(groupUUID, members, cancellationToken);
        return (true, Current());
    }

    public static async Task<(bool, IDictionary<UUID, GroupRole>)> GetGroupRoles(this Corrade corrade,
        UUID groupUUID, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var requestUUID = UUID.Zero;
        return await Request<GroupRolesDataReplyEventArgs, IDictionary<UUID, GroupRole>>(
            handler => corrade.Groups.GroupRoleDataReply += handler,
            handler => corrade.Groups.GroupRoleDataReply -= handler,
            () => requestUUID = corrade.Groups.RequestGroupRoles(groupUUID),
            args => (args.RequestID == requestUUID, args.Roles),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// Pairs of a role and a member in that role.
    /// </summary>
    public static async Task<(bool, IEnumerable<KeyValuePair<UUID, UUID>>)> GetGroupRolesMembers(
        this Corrade corrade, UUID groupUUID, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var requestUUID = UUID.Zero;
        return await Request<GroupRolesMembersReplyEventArgs, IEnumerable<KeyValuePair<UUID, UUID>>>(
            handler => corrade.Groups.GroupRoleMembersReply += handler,
            handler => corrade.Groups.GroupRoleMembersReply -= handler,
            () => requestUUID = corrade.Groups.RequestGroupRolesMembers(groupUUID),
            args => (args.RequestID == requestUUID, args.RolesMembers),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// The agents banned from the group and when each was banned.
    /// </summary>
    public static async Task<(bool, ConcurrentDictionary<UUID, DateTime>)> GetGroupBans(this Corrade corrade,
        UUID groupUUID, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<BannedAgentsEventArgs, ConcurrentDictionary<UUID, DateTime>>(
            handler => corrade.Groups.BannedAgents += handler,
            handler => corrade.Groups.BannedAgents -= handler,
            () => corrade.Groups.RequestBannedAgents(groupUUID),
            args => (args.GroupID == groupUUID, new ConcurrentDictionary<UUID, DateTime>(args.BannedAgents)),
            millisecondsTimeout, cancellationToken);
    }

    public static async Task<(bool, IEnumerable<GroupNoticesListEntry>)> GetGroupNotices(this Corrade corrade,
        UUID groupUUID, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<GroupNoticesListReplyEventArgs, IEnumerable<GroupNoticesListEntry>>(
            handler => corrade.Groups.GroupNoticesListReply += handler,
            handler => corrade.Groups.GroupNoticesListReply -= handler,
            () => corrade.Groups.RequestGroupNoticesList(groupUUID),
            args => (args.GroupID == groupUUID, args.Notices),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// A notice of the group, as the instant message that carries it.
    /// </summary>
    public static async Task<(bool, InstantMessage)> GetGroupNotice(this Corrade corrade, UUID groupUUID,
        UUID noticeUUID, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<GroupNoticeReplyEventArgs, InstantMessage>(
            handler => corrade.Groups.GroupNoticeReply += handler,
            handler => corrade.Groups.GroupNoticeReply -= handler,
            () => corrade.Groups.RequestGroupNotice(noticeUUID),
            args => (args.NoticeID == noticeUUID, args.Notice),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// Ejects a member from the group; false if the grid refused or did not answer.
    /// </summary>
    public static async Task<bool> EjectGroupMember(this Corrade corrade, UUID groupUUID, UUID agentUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (replied, ejected) = await Request<GroupOperationEventArgs, bool>(
            handler => corrade.Groups.GroupMemberEjected += handler,
            handler => corrade.Groups.GroupMemberEjected -= handler,
            () => corrade.Groups.EjectUser(groupUUID, agentUUID),
            args => (args.GroupID == groupUUID && args.AgentID == agentUUID, args.Success),
            millisecondsTimeout, cancellationToken);
        return replied && ejected;
    }

    /// <summary>
    /// Joins the group's chat session; false if the grid refused or did not answer.
    /// </summary>
    public static async Task<bool> JoinGroupChat(this Corrade corrade, UUID groupUUID, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        var (replied, joined) = await Request<GroupChatJoinedEventArgs, bool>(
            handler => corrade.Self.GroupChatJoined += handler,
            handler => corrade.Self.GroupChatJoined -= handler,
            () => corrade.Self.RequestJoinGroupChat(groupUUID),
            args => (args.SessionID == groupUUID, args.Success),
            millisecondsTimeout, cancellationToken);
        return replied && joined;
    }

    /// <summary>
    /// The land that the group holds.
    /// </summary>
    public static async Task<(bool, object)> GetGroupLandInfoData(this Corrade corrade, UUID groupUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<GroupLandInfoReplyEventArgs, object>(
            handler => corrade.Groups.GroupLandInfoReply += handler,
            handler => corrade.Groups.GroupLandInfoReply -= handler,
            () => corrade.Groups.RequestGroupLandInfo(groupUUID),
            args => (args.GroupID == groupUUID, args.Land),
            millisecondsTimeout, cancellationToken);
    }
}
