/*
 * Holds inventory offers in memory only, keyed by session ID, and raises CollectionChanged when
 * one is added or removed. Each InventoryOffer pairs the event arguments and session ID with a
 * ManualResetEvent, which this code stores but never sets or waits on. The constructor's only work
 * beyond storing its arguments is subscribing to configuration changes, which Dispose undoes
 * before calling the base class.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade
{
    namespace Tracking
    {
        public class InventoryOffer
        {
            public EventArgs Args { get; set; }
            public UUID SessionID { get; set; }
            public ManualResetEvent ProcessedEvent { get; set; }
        }

        public class InventoryOffers : Tracked
        {
            private readonly CancellationToken _cancellationToken;
            private readonly Corrade? _corrade;
            private readonly Log _log;

            /// <summary>
            /// Keyed by SessionID. A second offer with the same session ID is dropped.
            /// </summary>
            private readonly ConcurrentDictionary<UUID, InventoryOffer> _offers =
                new ConcurrentDictionary<UUID, InventoryOffer>();

            private CorradeConfiguration.CorradeConfiguration? _configuration;

            public InventoryOffers(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
                : base(corrade, configuration, log, cancellationToken)
            {
                _corrade = corrade;
                _configuration = configuration;
                _log = log;
                _cancellationToken = cancellationToken;
                _configuration.PropertyChanged += Configuration_PropertyChanged;
            }

            protected override void Dispose(bool disposing)
            {
                if (_configuration is not null)
                {
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;
                }
                base.Dispose(disposing);
            }

            public override Type Type => typeof(InventoryOffer);

            /// <summary>
            /// Keeps whatever object raised the change as the current configuration.
            /// </summary>
            private void Configuration_PropertyChanged(object? sender,
                                                       PropertyChangedEventArgs? e) =>
                _configuration =
                    (CorradeConfiguration.CorradeConfiguration?)sender;

            /// <summary>
            /// A duplicate session ID returns early without an event.
            /// </summary>
            public void Add(InventoryOffer inventoryOffer)
            {
                if (!_offers.TryAdd(inventoryOffer.SessionID, inventoryOffer))
                    return;
                OnCollectionChanged(
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                        inventoryOffer));
            }

            private new void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
            {
                CollectionChanged?.Invoke(this, args);
            }

            /// <summary>
            /// Empties the dictionary without raising CollectionChanged.
            /// </summary>
            public override void Clear()
            {
                _offers.Clear();
            }

            /// <summary>
            /// Returns true whenever the session ID exists, even when the cast to T yields null.
            /// </summary>
            public override bool TryGet<T>(UUID ID, out T item)
            {
                if (_offers.TryGetValue(ID, out var entry))
                {
                    item = entry as T;
                    return true;
                }
                item = default;
                return false;
            }

            /// <summary>
            /// An argument that is not an InventoryOffer reaches Add as null.
            /// </summary>
            public override void Add<T>(T tracked) => Add(tracked as InventoryOffer);

            public override event NotifyCollectionChangedEventHandler? CollectionChanged;

            /// <summary>
            /// Raises Remove with the stored offer, and only when this call actually removed it.
            /// </summary>
            public override void Remove<T>(UUID tracked)
            {
                if (!_offers.TryRemove(tracked, out var item)) return;
                OnCollectionChanged(
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            }

            /// <summary>
            /// Enumerates a snapshot of the stored offers.
            /// </summary>
            public override IEnumerator GetEnumerator()
            {
                return _offers.Values.GetEnumerator();
            }
        }
    }
}
