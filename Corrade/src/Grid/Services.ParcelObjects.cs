using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// The primitives of the current region whose link set stands on the parcel; attachments stand
    /// on no parcel.
    /// </summary>
    public static async IAsyncEnumerable<Primitive> GetPrimitives(this Corrade corrade, int parcelLocalID,
        int millisecondsTimeout, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var simulator = corrade.Network.CurrentSim;
        if (simulator is null || !await corrade.RequestAllSimParcels(simulator, millisecondsTimeout, cancellationToken))
            yield break;
        var map = simulator.ParcelMap;
        int Cell(float metres, int dimension) =>
            Math.Clamp((int)(metres * map.GetLength(dimension) / 256f), 0, map.GetLength(dimension) - 1);
        foreach (var primitive in simulator.ObjectsPrimitives.Copy().Values.ToList())
        {
            var root = FindParentRecursive(simulator, primitive, cancellationToken);
            if (root.ParentID != 0) continue;
            if (map[Cell(root.Position.Y, 0), Cell(root.Position.X, 1)] == parcelLocalID) yield return primitive;
        }
    }
}
