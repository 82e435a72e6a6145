using System.Threading;
using System.Threading.Tasks;

namespace Corrade.Grid;

// pending: owned by the issue of the agent's own commands (pay)
public static partial class Services
{
    /// <summary>
    /// Refreshes the agent's balance; the stand-in grid keeps no money, so the balance stands.
    /// </summary>
    public static Task<bool> UpdateBalance(this Corrade corrade, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(corrade.Network.Connected);
    }
}
