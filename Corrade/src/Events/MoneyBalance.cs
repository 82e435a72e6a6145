using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each balance the grid sends the agent to the "balance" notification, and each payment's
/// transaction to the "economy" notification.
/// </summary>
public class MoneyBalance : Event
{
    private readonly Corrade _corrade;

    public MoneyBalance(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Self.MoneyBalance += OnMoneyBalance;
        _corrade.Self.MoneyBalanceReply += OnMoneyBalanceReply;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Self.MoneyBalance -= OnMoneyBalance;
        _corrade.Self.MoneyBalanceReply -= OnMoneyBalanceReply;
        base.Dispose(disposing);
    }

    private async void OnMoneyBalance(object sender, BalanceEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("balance", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async void OnMoneyBalanceReply(object sender, MoneyBalanceReplyEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("economy", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
