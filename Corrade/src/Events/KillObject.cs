/*
 * Reports objects that the simulator tells the client to remove. An avatar goes to the "avatars"
 * notification, and any other primitive goes to the "primitives" notification. The handler is
 * attached to Objects.KillObject in the constructor and detached in Dispose. Cancellation,
 * disposal and null reference errors end handling quietly.
 */
using System;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events;

public class KillObject : Event
{
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CancellationToken _cancellationToken;
    private CorradeConfiguration.CorradeConfiguration? _configuration;

    public KillObject(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        _configuration = configuration;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        _corrade.Objects.KillObject += OnKillObject;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        _corrade.Objects.KillObject -= OnKillObject;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration?)sender;
    }

    private async void OnKillObject(object? sender, KillObjectEventArgs e)
    {
        try
        {
            // The type pattern on Avatar matches only avatar instances. A null Primitive fails
            // that pattern and falls to the default case, so it is reported as a primitive.
            switch (e.Primitive)
            {
                case Avatar:
                    await _corrade.NotificationAssemblies.Execute("avatars",
                        e);
                    break;
                default:
                    // Every non-avatar object, attachments included, goes to this single
                    // notification name.
                    await _corrade.NotificationAssemblies.Execute("primitives",
                        e);
                    break;
            }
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
