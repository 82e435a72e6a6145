/*
 * Forwards changes in the tracked GroupSoftBan collection to the "softban" notification. The
 * constructor subscribes to configuration changes and to the tracked-assemblies loaded event, then
 * tries to attach to the collection at once. Each reload detaches the handler from the previously
 * bound collection and attaches it to the current one. When the collection raises Add or Remove,
 * each added or removed GroupSoftBan item is passed to the notification with a flag saying which,
 * and all those notifications are awaited together. Dispose removes both subscriptions and the
 * collection binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Tracking;
using CorradeConfiguration;

namespace Corrade.Events;

public class GroupSoftBanUpdate : Event
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    /// <summary>
    /// Holds the collection from the last bind, so that Unbind can detach from the same object it
    /// attached to.
    /// </summary>
    private Tracked? _groupSoftBanAssembly;

    public GroupSoftBanUpdate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        _configuration = configuration;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        _corrade.TrackedAssemblies.TrackedAssembliesLoaded += OnTrackedAssembliesLoaded;
        // This bind succeeds only if the tracked assemblies are already loaded; otherwise
        // OnTrackedAssembliesLoaded binds later.
        BindGroupSoftBanAssembly();
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        _corrade.TrackedAssemblies.TrackedAssembliesLoaded -= OnTrackedAssembliesLoaded;
        UnbindGroupSoftBanAssembly();
        base.Dispose(disposing);
    }

    private void OnTrackedAssembliesLoaded(object? sender, EventArgs e)
    {
        // Detaching before reattaching keeps a single handler on the collection; binding the same
        // collection twice without this would notify every change twice.
        UnbindGroupSoftBanAssembly();
        BindGroupSoftBanAssembly();
    }

    private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
    }

    private async void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        try
        {
            // Only Add and Remove reach notifications; Replace, Move and Reset actions fall
            // through and are ignored.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // The flag is true for added items and false for removed ones. The handler is
                    // async void, so the only failures it ends quietly are cancellation and
                    // disposal.
                    await Task.WhenAll(Notify(e.NewItems!, true));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    await Task.WhenAll(Notify(e.OldItems!, false));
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
    }

    private void BindGroupSoftBanAssembly()
    {
        // The && short-circuits, so TryGetAssembly runs only once the assemblies report they are
        // loaded; otherwise the field keeps its previous value.
        if (_corrade.TrackedAssemblies.AreLoaded &&
            _corrade.TrackedAssemblies.TryGetAssembly<GroupSoftBan>(out _groupSoftBanAssembly))
            // ReSharper disable once PossibleNullReferenceException - This was checked above.
            _groupSoftBanAssembly.CollectionChanged += OnCollectionChanged;
    }

    private void UnbindGroupSoftBanAssembly()
    {
        if (_groupSoftBanAssembly is not null)
            // ReSharper disable once PossibleNullReferenceException - This is set only if it was previously seen.
            _groupSoftBanAssembly.CollectionChanged -= OnCollectionChanged;
    }        

    private IEnumerable<Task> Notify(System.Collections.IEnumerable items, bool @new)
    {
        // OfType drops items that are not GroupSoftBan, nulls included. Select is lazy, so the
        // notifications start when Task.WhenAll enumerates the sequence. For example, an Add
        // carrying two bans and one other object yields two tasks.
        return items.OfType<GroupSoftBan>().Select(item =>
            _corrade.NotificationAssemblies.Execute("softban", item, @new));
    }
}
