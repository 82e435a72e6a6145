using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each step of the agent's teleports to the "teleport" notification.
/// </summary>
public class TeleportProgress : Event
{
    private readonly Corrade _corrade;

    public TeleportProgress(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Self.TeleportProgress += OnTeleportProgress;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Self.TeleportProgress -= OnTeleportProgress;
        base.Dispose(disposing);
    }

    private async void OnTeleportProgress(object sender, TeleportEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("teleport", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
