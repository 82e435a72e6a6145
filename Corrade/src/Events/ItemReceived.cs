/*
 * Passes each item the agent receives to the "inventory" notification, the same notification name
 * used for inventory offers. The handler is attached to Inventory.ItemReceived in the constructor
 * and detached in Dispose. Configuration changes only replace the stored configuration.
 * Cancellation, disposal and null reference errors are swallowed, so a failed notification ends
 * quietly.
 */
using System;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events;

public class ItemReceived : Event
{
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CancellationToken _cancellationToken;
    private CorradeConfiguration.CorradeConfiguration? _configuration;

    public ItemReceived(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        _configuration = configuration;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        // The parameter is used here rather than the field, but both refer to the same object, so
        // Dispose detaches from the same Inventory.
        corrade.Inventory.ItemReceived += OnItemReceived;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        _corrade.Inventory.ItemReceived -= OnItemReceived;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration?)sender;
    }

    /// <summary>
    ///     Called if an item was received by this agent.
    /// </summary>
    /// <param name="sender">Unused</param>
    /// <param name="e">Contains assets being received.</param>
    private async void OnItemReceived(object? sender, ItemReceivedEventArgs e)
    {
        try
        {
            // The event args are passed as they are; the handler does no filtering and no
            // inventory work of its own.
            await _corrade.NotificationAssemblies.Execute("inventory",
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
