/*
 * Whenever the inventory store reports an added object, writes the whole store to the inventory
 * cache file and then runs the "store" notification with the event. The handler is attached only
 * if Inventory and its Store exist at construction, and Dispose detaches it under the same check.
 * Cancellation, disposal and null reference errors are swallowed.
 */
using System;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events;

public class InventoryObjectAdded : Event
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration? _configuration;

    public InventoryObjectAdded(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        _configuration = configuration;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        // If the store is missing at construction, this instance never reacts to additions, even
        // if a store appears later.
        if (_corrade.Inventory?.Store is not null)
            _corrade.Inventory.Store.InventoryObjectAdded += OnInventoryObjectAdded;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        if (_corrade.Inventory?.Store is not null)
            _corrade.Inventory.Store.InventoryObjectAdded -= OnInventoryObjectAdded;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration?)sender;
    }

    private async void OnInventoryObjectAdded(object? sender, InventoryObjectAddedEventArgs e)
    {
        try
        {
            // The cache is saved before the notification, so a save that throws an exception other
            // than those caught skips the notification. A store that became null by event time
            // raises NullReferenceException, which is silently ignored.
            _corrade.Inventory.Store.SaveToDisk(Files.CacheInventoryFilePath);
            // Additions, removals and updates all use the same "store" notification name; the type
            // of the event args tells them apart.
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
