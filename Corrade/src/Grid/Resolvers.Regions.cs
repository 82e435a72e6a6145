using System;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Resolvers
{
    /// <summary>
    /// Finds a region's handle by asking the grid map for its name.
    /// </summary>
    public static async Task<(bool, ulong)> RegionNameToHandle(this Corrade corrade, string regionName,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (corrade.RegionCache?.Get(regionName) is { } cached and not 0) return (true, cached);
        var (found, region) = await Services.GetGridRegion(corrade, regionName, millisecondsTimeout, cancellationToken);
        return found ? (true, region.RegionHandle) : (false, 0UL);
    }

    public static async Task<(bool, ulong)> RegionUUIDToHandle(this Corrade corrade, UUID regionUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Services.Request<RegionHandleReplyEventArgs, ulong>(
            handler => corrade.Grid.RegionHandleReply += handler,
            handler => corrade.Grid.RegionHandleReply -= handler,
            () => corrade.Grid.RequestRegionHandle(regionUUID),
            args => (args.RegionID == regionUUID, args.RegionHandle),
            millisecondsTimeout, cancellationToken);
    }
}
