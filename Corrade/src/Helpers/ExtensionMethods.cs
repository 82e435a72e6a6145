using System.Collections.Generic;
using System.Threading;
using OpenMetaverse.Primitives;

namespace Corrade.Helpers;

/// <summary>
/// Grid services imported by name with "using static".
/// </summary>
public static class ExtensionMethods
{
    /// <summary>
    /// <see cref="Grid.Services.UpdatePrimitives" />.
    /// </summary>
    public static IAsyncEnumerable<Primitive> UpdatePrimitives(Corrade corrade, int millisecondsTimeout,
        IEnumerable<Primitive> primitives, CancellationToken cancellationToken)
    {
        return Grid.Services.UpdatePrimitives(corrade, millisecondsTimeout, primitives, cancellationToken);
    }
}
