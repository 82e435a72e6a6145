using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands the properties of each parcel the region sends to the "parcel" notification.
/// </summary>
public class ParcelProperties : Event
{
    private readonly Corrade _corrade;

    public ParcelProperties(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Parcels.ParcelProperties += OnParcelProperties;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Parcels.ParcelProperties -= OnParcelProperties;
        base.Dispose(disposing);
    }

    private async void OnParcelProperties(object sender, ParcelPropertiesEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("parcel", e.Parcel, e.Simulator);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
