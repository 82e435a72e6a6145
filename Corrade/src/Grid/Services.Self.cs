using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// Asks the grid for the agent's balance, which then stands in Self.Balance.
    /// </summary>
    public static async Task<bool> UpdateBalance(this Corrade corrade, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        var (replied, _) = await Request<BalanceEventArgs, int>(
            handler => corrade.Self.MoneyBalance += handler,
            handler => corrade.Self.MoneyBalance -= handler,
            corrade.Self.RequestBalance,
            args => (true, args.Balance),
            millisecondsTimeout, cancellationToken);
        return replied;
    }
}
