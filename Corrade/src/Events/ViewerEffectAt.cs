using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each effect of pointing or looking at something to the "effect" notification.
/// </summary>
public class ViewerEffectAt : Event
{
    private readonly Corrade _corrade;

    public ViewerEffectAt(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Avatars.ViewerEffectPointAt += OnViewerEffectPointAt;
        _corrade.Avatars.ViewerEffectLookAt += OnViewerEffectLookAt;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Avatars.ViewerEffectPointAt -= OnViewerEffectPointAt;
        _corrade.Avatars.ViewerEffectLookAt -= OnViewerEffectLookAt;
        base.Dispose(disposing);
    }

    private async void OnViewerEffectPointAt(object sender, ViewerEffectPointAtEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("effect", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async void OnViewerEffectLookAt(object sender, ViewerEffectLookAtEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("effect", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
