using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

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
}
