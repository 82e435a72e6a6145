using System;
using System.Threading;
using Corrade.Cache;
using Corrade.Logging;

namespace Corrade.Events;

/// <summary>
/// Hands the friends the friend map cache finds appearing on the map, moving and leaving it to
/// the "tracker" notification.
/// </summary>
public class MapFriendUpdate : Event
{
    private readonly Corrade _corrade;

    public MapFriendUpdate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.MapFriendCache.MapFriendAdded += OnMapFriend;
        _corrade.MapFriendCache.MapFriendMovement += OnMapFriend;
        _corrade.MapFriendCache.MapFriendRemoved += OnMapFriend;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.MapFriendCache.MapFriendAdded -= OnMapFriend;
        _corrade.MapFriendCache.MapFriendMovement -= OnMapFriend;
        _corrade.MapFriendCache.MapFriendRemoved -= OnMapFriend;
        base.Dispose(disposing);
    }

    private async void OnMapFriend(object? sender, EventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("tracker", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
