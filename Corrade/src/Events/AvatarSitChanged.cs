using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each change of seat of an avatar to the "sit" notification.
/// </summary>
public class AvatarSitChanged : Event
{
    private readonly Corrade _corrade;

    public AvatarSitChanged(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Objects.AvatarSitChanged += OnAvatarSitChanged;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Objects.AvatarSitChanged -= OnAvatarSitChanged;
        base.Dispose(disposing);
    }

    private async void OnAvatarSitChanged(object sender, AvatarSitChangedEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("sit", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
