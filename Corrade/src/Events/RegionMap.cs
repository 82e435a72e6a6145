using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each region connected to the "map" notification.
/// </summary>
public class RegionMap : Event
{
    private readonly Corrade _corrade;

    public RegionMap(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Network.SimConnected += OnSimConnected;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Network.SimConnected -= OnSimConnected;
        base.Dispose(disposing);
    }

    private async void OnSimConnected(object sender, SimConnectedEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("map", e.Simulator);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
