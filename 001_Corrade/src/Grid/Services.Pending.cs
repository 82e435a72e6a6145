using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse.Primitives;

namespace Corrade.Grid;

// pending: owned by issue 8 (FindPrimitive)
public static partial class Services
{
    /// <summary>
    /// A primitive of the current region, keyed by "item", within range of the agent.
    /// </summary>
    public static Task<(bool, Primitive)> FindPrimitive(this Corrade corrade, string item, float range,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var primitive = OpenMetaverse.UUID.TryParse(item, out var id)
            ? corrade.Network.CurrentSim?.ObjectsPrimitives.Copy().Values.FirstOrDefault(p => p.ID == id)
            : null;
        return Task.FromResult((primitive is not null, primitive));
    }
}
