using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Grid;

// pending: owned by issue 8 (primitives)
public static partial class Services
{
    /// <summary>
    /// The objects of the current region within the range of the agent.
    /// </summary>
    public static IEnumerable<Primitive> GetPrimitives(this GridClient client, float range,
        CancellationToken cancellationToken)
    {
        if (client.Network.CurrentSim is not { } simulator) return [];
        return simulator.ObjectsPrimitives.Copy().Values
            .Where(primitive => Vector3.Distance(primitive.Position, client.Self.SimPosition) <= range);
    }

    /// <summary>
    /// An object within range by its key.
    /// </summary>
    public static Task<(bool, Primitive)> FindPrimitive(this Corrade corrade, string item, float range,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var primitive = UUID.TryParse(item, out var itemUUID)
            ? GetPrimitives(corrade, range, cancellationToken).FirstOrDefault(entry => entry.ID == itemUUID)
            : null;
        return Task.FromResult((primitive is not null, primitive));
    }
}
