using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each object that appears in a region to the "primitives" notification, and its particle
/// system, when it has one, to the "particles" notification.
/// </summary>
public class ObjectUpdate : Event
{
    private readonly Corrade _corrade;

    public ObjectUpdate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Objects.ObjectUpdate += OnObjectUpdate;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Objects.ObjectUpdate -= OnObjectUpdate;
        base.Dispose(disposing);
    }

    private async void OnObjectUpdate(object sender, PrimEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("primitives", e);
            // A system without a pattern emits nothing.
            if (e.Prim.ParticleSys is { Pattern: not 0 } system)
                await _corrade.NotificationAssemblies.Execute("particles", e.Simulator, e.Prim, system);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
