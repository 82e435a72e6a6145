using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands the parcel map of a region, once all its parcels came, to the "parcelmap" notification.
/// </summary>
public class SimParcelsDownloaded : Event
{
    private readonly Corrade _corrade;

    public SimParcelsDownloaded(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Parcels.SimParcelsDownloaded += OnSimParcelsDownloaded;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Parcels.SimParcelsDownloaded -= OnSimParcelsDownloaded;
        base.Dispose(disposing);
    }

    private async void OnSimParcelsDownloaded(object sender, SimParcelsDownloadedEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("parcelmap", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
