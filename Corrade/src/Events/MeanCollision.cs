using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each collision with the agent to the "collision" notification.
/// </summary>
public class MeanCollision : Event
{
    private readonly Corrade _corrade;

    public MeanCollision(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Self.MeanCollision += OnMeanCollision;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Self.MeanCollision -= OnMeanCollision;
        base.Dispose(disposing);
    }

    private async void OnMeanCollision(object sender, MeanCollisionEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("collision", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
