using System;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

// pending: owned by issue 6 (HaveGroupPowers), issue 9 (GetGridRegion) and the economy commands
// (UpdateBalance)
public static partial class Services
{
    /// <summary>
    /// Whether the agent holds all the powers in the group.
    /// </summary>
    public static async Task<bool> HaveGroupPowers(this Corrade corrade, UUID groupUUID, GroupPowers powers,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (succeeded, members) = await GetGroupMembers(corrade, groupUUID, millisecondsTimeout, cancellationToken);
        return succeeded && members.TryGetValue(corrade.Self.AgentID, out var member) &&
               ((GroupPowers)member.Powers & powers) == powers;
    }

    /// <summary>
    /// Refreshes the agent's balance; the stand-in grid keeps it current.
    /// </summary>
    public static Task<bool> UpdateBalance(this Corrade corrade, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(corrade.Network.Connected);
    }

    /// <summary>
    /// The grid's map entry of the region with the name.
    /// </summary>
    public static async Task<(bool, GridRegion)> GetGridRegion(this Corrade corrade, string regionName,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<GridRegionEventArgs, GridRegion>(
            handler => corrade.Grid.GridRegion += handler,
            handler => corrade.Grid.GridRegion -= handler,
            () => corrade.Grid.RequestMapRegion(regionName),
            args => (string.Equals(args.Region.Name, regionName, StringComparison.OrdinalIgnoreCase), args.Region),
            millisecondsTimeout, cancellationToken);
    }
}
