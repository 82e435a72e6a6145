// pending: owned by issue 6 (group services)
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// Whether the agent's powers in the group hold the given powers.
    /// </summary>
    public static async Task<bool> HaveGroupPowers(this Corrade corrade, UUID groupUUID, GroupPowers powers,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (succeeded, group) = await RequestGroup(corrade, groupUUID, millisecondsTimeout, cancellationToken);
        return succeeded && (group.Powers & (ulong)powers) == (ulong)powers;
    }
}
