// pending: owned by issue 10 (parcels/regions)
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// The parcel at a position of a region; the stand-in grid's regions are one parcel each.
    /// </summary>
    public static Task<(bool, Parcel)> GetParcelAtPosition(this Corrade corrade, Simulator simulator, Vector3 position,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return Task.FromResult((simulator is not null, new Parcel { LocalID = 1, Name = simulator?.Name }));
    }
}
