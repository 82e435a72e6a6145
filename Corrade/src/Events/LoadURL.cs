/*
 * Forwards each load-URL request received by the agent, unchanged, to the "URL" notification. The
 * handler is attached to Self.LoadURL in the constructor and detached in Dispose. Configuration
 * changes only replace the stored configuration. Cancellation, disposal and null reference errors
 * are swallowed.
 */
using System;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events;

public class LoadURL : Event
{
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CancellationToken _cancellationToken;
    private CorradeConfiguration.CorradeConfiguration? _configuration;

    public LoadURL(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        _configuration = configuration;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        _corrade.Self.LoadURL += OnLoadURL;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        _corrade.Self.LoadURL -= OnLoadURL;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration?)sender;
    }

    private async void OnLoadURL(object? sender, LoadUrlEventArgs e)
    {
        try
        {
            // No check is made on the URL or its sender before notifying; the args are passed as
            // received.
            await _corrade.NotificationAssemblies.Execute("URL",
                e);
        }
        catch (OperationCanceledException)
        {
            /* We were cancelled; do nothing. */
        }
        catch (ObjectDisposedException)
        {
            /* We were disposed; do nothing. */
        }
        catch (NullReferenceException)
        {
        }
    }
}
