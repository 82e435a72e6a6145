using System;
using System.Linq;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands the animations each avatar of the region plays, with where it stands and how it moves, to
/// the "avataraction" notification.
/// </summary>
public class AvatarAnimation : Event
{
    private readonly Corrade _corrade;

    public AvatarAnimation(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Avatars.AvatarAnimation += OnAvatarAnimation;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Avatars.AvatarAnimation -= OnAvatarAnimation;
        base.Dispose(disposing);
    }

    private async void OnAvatarAnimation(object sender, AvatarAnimationEventArgs e)
    {
        try
        {
            var simulator = _corrade.Network.CurrentSim;
            // Only avatars of the agent's region are seen.
            if (simulator?.ObjectsAvatars.Copy().Values.FirstOrDefault(avatar => avatar.ID == e.AvatarID) is not { } found)
                return;
            await _corrade.NotificationAssemblies.Execute("avataraction", new AvatarActionUpdate
            {
                Animations = e.Animations.Select(animation => animation.ToString()).ToList(), Position = found.Position,
                Region = simulator.Name, Rotation = found.Rotation, Velocity = found.Velocity
            });
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
