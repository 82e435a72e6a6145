using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands the connections to regions and the changes of region to the "simconnect" notification, and
/// the changes and crossings of region to the "crossing" notification.
/// </summary>
public class SimConnection : Event
{
    private readonly Corrade _corrade;

    public SimConnection(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Network.SimConnecting += OnSimConnecting;
        _corrade.Network.SimConnected += OnSimConnected;
        _corrade.Network.SimDisconnected += OnSimDisconnected;
        _corrade.Network.SimChanged += OnSimChanged;
        _corrade.Self.RegionCrossed += OnRegionCrossed;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Network.SimConnecting -= OnSimConnecting;
        _corrade.Network.SimConnected -= OnSimConnected;
        _corrade.Network.SimDisconnected -= OnSimDisconnected;
        _corrade.Network.SimChanged -= OnSimChanged;
        _corrade.Self.RegionCrossed -= OnRegionCrossed;
        base.Dispose(disposing);
    }

    private async void OnSimConnecting(object sender, SimConnectingEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("simconnect", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async void OnSimConnected(object sender, SimConnectedEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("simconnect", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async void OnSimDisconnected(object sender, SimDisconnectedEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("simconnect", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async void OnSimChanged(object sender, SimChangedEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("simconnect", e);
            await _corrade.NotificationAssemblies.Execute("crossing", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async void OnRegionCrossed(object sender, RegionCrossedEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("crossing", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
