using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each appearance an avatar shows to the "appearance" notification.
/// </summary>
public class AvatarAppearanceChanged : Event
{
    private readonly Corrade _corrade;

    public AvatarAppearanceChanged(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Avatars.AvatarAppearance += OnAvatarAppearance;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Avatars.AvatarAppearance -= OnAvatarAppearance;
        base.Dispose(disposing);
    }

    private async void OnAvatarAppearance(object sender, AvatarAppearanceEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("appearance", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
