/*
 * Whenever the inventory store reports an updated object, writes the whole store to the inventory
 * cache file and then runs the "store" notification with the update event. The handler is attached
 * only if Inventory and its Store exist at construction. Dispose detaches it under the same check
 * and disposes the save timer if one is set. Cancellation, disposal and null reference errors are
 * swallowed.
 */
using System;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events;

public class InventoryObjectUpdated : Event
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration? _configuration;
    private Timer? _saveTimer;

    public InventoryObjectUpdated(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        _configuration = configuration;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        if (_corrade.Inventory?.Store is not null)
            _corrade.Inventory.Store.InventoryObjectUpdated += OnInventoryObjectUpdated;
    }

    protected override void Dispose(bool disposing)
    {
        // cleanup the event
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        // The handler is detached before the timer is disposed, so that no new update reaches this
        // instance while it is being torn down.
        if (_corrade.Inventory?.Store is not null)
            _corrade.Inventory.Store.InventoryObjectUpdated -= OnInventoryObjectUpdated;
        // cleanup the timer
        if (_saveTimer is not null)
        {
            _saveTimer?.Dispose();
            // Clearing the field makes a repeated Dispose skip the timer block.
            _saveTimer = null;
        }

        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration?)sender;
    }

    private async void OnInventoryObjectUpdated(object? sender, InventoryObjectUpdatedEventArgs e)
    {
        try
        {
            // Every update triggers a full save of the store before the notification, so a burst
            // of updates writes the cache file once per update.
            _corrade.Inventory.Store.SaveToDisk(Files.CacheInventoryFilePath);
            // If the save throws a non-caught exception, this notification does not run;
            // NullReferenceException from a missing store is silently ignored.
            await _corrade.NotificationAssemblies.Execute("store",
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
