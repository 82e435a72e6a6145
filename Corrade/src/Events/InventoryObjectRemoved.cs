/*
 * Whenever the inventory store reports a removed object, saves the whole store to the inventory
 * cache file and then runs the "store" notification with the removal event. The handler is
 * attached only when Inventory and its Store exist at construction, and Dispose detaches it under
 * the same check. Cancellation, disposal and null reference errors are swallowed.
 */
using System;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events;

public class InventoryObjectRemoved : Event
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration? _configuration;

    public InventoryObjectRemoved(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        _configuration = configuration;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        // If no store exists at construction, removals are never observed by this instance.
        if (_corrade.Inventory?.Store is not null)
            _corrade.Inventory.Store.InventoryObjectRemoved += OnInventoryObjectRemoved;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        if (_corrade.Inventory?.Store is not null)
            _corrade.Inventory.Store.InventoryObjectRemoved -= OnInventoryObjectRemoved;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration?)sender;
    }

    private async void OnInventoryObjectRemoved(object? sender, InventoryObjectRemovedEventArgs e)
    {
        try
        {
            // The save comes first, so a save that throws anything other than the caught types
            // skips the notification. A store that is null at event time raises
            // NullReferenceException, which ends the handler without logging.
            _corrade.Inventory.Store.SaveToDisk(Files.CacheInventoryFilePath);
            // Removals share the "store" notification name with additions and updates; the args
            // type is what distinguishes them.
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
