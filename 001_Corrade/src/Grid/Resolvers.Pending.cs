using System.Threading;
using System.Threading.Tasks;

namespace Corrade.Grid;

// pending: owned by issue 9
public static partial class Resolvers
{
    public static async Task<(bool, ulong)> RegionNameToHandle(this Corrade corrade, string regionName,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (found, region) = await Services.GetGridRegion(corrade, regionName, millisecondsTimeout, cancellationToken);
        return found ? (true, region.RegionHandle) : (false, 0);
    }
}
