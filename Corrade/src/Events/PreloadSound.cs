using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each sound an object preloads near the agent to the "preload" notification.
/// </summary>
public class PreloadSound : Event
{
    private readonly Corrade _corrade;

    public PreloadSound(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Sound.PreloadSound += OnPreloadSound;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Sound.PreloadSound -= OnPreloadSound;
        base.Dispose(disposing);
    }

    private async void OnPreloadSound(object sender, PreloadSoundEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("preload", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
