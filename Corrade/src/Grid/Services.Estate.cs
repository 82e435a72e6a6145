using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

/// <summary>
/// Requests to the estate of the current region.
/// </summary>
public static partial class Services
{
    /// <summary>
    /// The region's objects that take the most script time.
    /// </summary>
    public static async Task<(bool, IDictionary<UUID, EstateTask>)> GetTopScripts(this Corrade corrade,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<TopScriptsReplyEventArgs, IDictionary<UUID, EstateTask>>(
            handler => corrade.Estate.TopScriptsReply += handler,
            handler => corrade.Estate.TopScriptsReply -= handler,
            corrade.Estate.RequestTopScripts,
            args => (true, args.Tasks),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// The region's objects that collided the most.
    /// </summary>
    public static async Task<(bool, IDictionary<UUID, EstateTask>)> GetTopColliders(this Corrade corrade,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<TopCollidersReplyEventArgs, IDictionary<UUID, EstateTask>>(
            handler => corrade.Estate.TopCollidersReply += handler,
            handler => corrade.Estate.TopCollidersReply -= handler,
            corrade.Estate.RequestTopColliders,
            args => (true, args.Tasks),
            millisecondsTimeout, cancellationToken);
    }
}
