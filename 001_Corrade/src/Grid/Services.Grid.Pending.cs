using System;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

// pending: owned by issue 9
public static partial class Services
{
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
