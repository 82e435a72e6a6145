// pending: owned by issue 5 (Services.UpdateBalance)
using System.Threading;
using System.Threading.Tasks;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// Refreshes the agent's balance; true once the grid has it.
    /// </summary>
    public static Task<bool> UpdateBalance(this Corrade corrade, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(corrade.Network.Connected);
    }
}
