using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each avatar that appears in a region to the "avatars" notification.
/// </summary>
public class AvatarUpdate : Event
{
    private readonly Corrade _corrade;

    public AvatarUpdate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Objects.AvatarUpdate += OnAvatarUpdate;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Objects.AvatarUpdate -= OnAvatarUpdate;
        base.Dispose(disposing);
    }

    private async void OnAvatarUpdate(object sender, AvatarUpdateEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("avatars", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
