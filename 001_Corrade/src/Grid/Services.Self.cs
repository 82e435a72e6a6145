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

    /// <summary>
    /// Joins the chat of a group; true once the grid answers that the agent is in its session.
    /// </summary>
    public static async Task<bool> JoinGroupChat(this Corrade corrade, UUID groupUUID, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        var (replied, joined) = await Request<GroupChatJoinedEventArgs, bool>(
            handler => corrade.Self.GroupChatJoined += handler,
            handler => corrade.Self.GroupChatJoined -= handler,
            () => corrade.Self.RequestJoinGroupChat(groupUUID),
            args => (args.TmpSessionID == groupUUID, args.Success),
            millisecondsTimeout, cancellationToken);
        return replied && joined;
    }
}
