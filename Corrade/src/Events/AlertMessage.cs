using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands the alerts the grid shows the agent to the "alert" notification.
/// </summary>
public class AlertMessage : Event
{
    private readonly Corrade _corrade;

    public AlertMessage(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Self.AlertMessage += OnAlertMessage;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Self.AlertMessage -= OnAlertMessage;
        base.Dispose(disposing);
    }

    private async void OnAlertMessage(object? sender, AlertMessageEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("alert", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
