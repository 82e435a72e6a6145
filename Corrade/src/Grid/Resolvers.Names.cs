using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Commands;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Resolvers
{
    /// <summary>
    /// Finds an agent's key by searching the directory for the full name.
    /// </summary>
    public static async Task<(bool, UUID)> AgentNameToUUID(this Corrade corrade, string firstName, string lastName,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var queryUUID = UUID.Zero;
        var (replied, agentUUID) = await Services.Request<DirPeopleReplyEventArgs, UUID>(
            handler => corrade.Directory.DirPeopleReply += handler,
            handler => corrade.Directory.DirPeopleReply -= handler,
            () => queryUUID = corrade.Directory.StartPeopleSearch($"{firstName} {lastName}", 0),
            args => (args.QueryID == queryUUID, args.MatchedPeople.FirstOrDefault(agent =>
                string.Equals(agent.FirstName, firstName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(agent.LastName, lastName, StringComparison.OrdinalIgnoreCase)).AgentID),
            millisecondsTimeout, cancellationToken);
        return replied && agentUUID != UUID.Zero ? (true, agentUUID) : (false, UUID.Zero);
    }

    /// <summary>
    /// Finds a group's key by searching the directory for its name.
    /// </summary>
    public static async Task<(bool, UUID, Exception)> GroupNameToUUID(this Corrade corrade, string groupName,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var queryUUID = UUID.Zero;
        var (replied, groupUUID) = await Services.Request<DirGroupsReplyEventArgs, UUID>(
            handler => corrade.Directory.DirGroupsReply += handler,
            handler => corrade.Directory.DirGroupsReply -= handler,
            () => queryUUID = corrade.Directory.StartGroupSearch(groupName, 0),
            args => (args.QueryID == queryUUID, args.MatchedGroups.FirstOrDefault(group =>
                string.Equals(group.GroupName, groupName, StringComparison.OrdinalIgnoreCase)).GroupID),
            millisecondsTimeout, cancellationToken);
        return !replied
            ? (false, UUID.Zero, new TimeoutException())
            : groupUUID == UUID.Zero
                ? (false, UUID.Zero, new CommandException(Error.GroupNotFound))
                : (true, groupUUID, null);
    }
}
