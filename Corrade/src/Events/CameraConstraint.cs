using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each bound the region sets on the agent's camera to the "camera" notification.
/// </summary>
public class CameraConstraint : Event
{
    private readonly Corrade _corrade;

    public CameraConstraint(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Self.CameraConstraint += OnCameraConstraint;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Self.CameraConstraint -= OnCameraConstraint;
        base.Dispose(disposing);
    }

    private async void OnCameraConstraint(object sender, CameraConstraintEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("camera", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
