/*
 * Tracks look-at effects in memory, keyed by the effect's UUID, and raises CollectionChanged when
 * one is added or removed. Each LookAtEffect records the source, the target, an offset and the
 * look-at type. Nothing is persisted and no background work runs. The constructor's only work
 * beyond storing its arguments is subscribing to configuration changes, which Dispose removes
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
using LookAtType = OpenMetaverse.LookAtType;

namespace Corrade
{
    namespace Tracking
    {
        public class LookAtEffect {
            public UUID Effect { get; set; }
            public Vector3d Offset { get; set; }
            public UUID Source { get; set; }
            public UUID Target { get; set; }
            public LookAtType Type { get; set; }
        }
        
        public class LookAtEffects : Tracked
        {
            private readonly CancellationToken _cancellationToken;
            private readonly Corrade? _corrade;
            private readonly Log _log;

            /// <summary>
            /// Keyed by LookAtEffect.Effect, so a second effect with the same UUID is rejected.
            /// </summary>
            private readonly ConcurrentDictionary<UUID, LookAtEffect> _effects =
                new ConcurrentDictionary<UUID, LookAtEffect>();

            private CorradeConfiguration.CorradeConfiguration? _configuration;

            public LookAtEffects(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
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

            public override Type Type => typeof(LookAtEffect);

            /// <summary>
            /// Keeps whatever object raised the change as the current configuration.
            /// </summary>
            private void Configuration_PropertyChanged(object? sender,
                                                       PropertyChangedEventArgs? e) =>
                _configuration =
                    (CorradeConfiguration.CorradeConfiguration?)sender;

            /// <summary>
            /// A duplicate effect UUID returns early without an event, leaving the first effect in
            /// place.
            /// </summary>
            public void Add(LookAtEffect effect)
            {
                if (!_effects.TryAdd(effect.Effect, effect))
                    return;
                OnCollectionChanged(
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                        effect));
            }

            /// <summary>
            /// Declared with new to hide the base method, so it raises this class's overriding
            /// CollectionChanged event.
            /// </summary>
            private new void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
            {
                CollectionChanged?.Invoke(this, args);
            }

            /// <summary>
            /// An argument that is not a LookAtEffect reaches Add as null.
            /// </summary>
            public override void Add<T>(T tracked) => Add(tracked as LookAtEffect);

            public override event NotifyCollectionChangedEventHandler? CollectionChanged;

            /// <summary>
            /// Empties the dictionary without raising CollectionChanged.
            /// </summary>
            public override void Clear()
            {
                _effects.Clear();
            }

            /// <summary>
            /// Returns true whenever the effect UUID exists, even if the cast to T yields null.
            /// </summary>
            public override bool TryGet<T>(UUID ID, out T item)
            {
                if (_effects.TryGetValue(ID, out var entry))
                {
                    item = entry as T;
                    return true;
                }
                item = default;
                return false;
            }

            /// <summary>
            /// Raises Remove with the stored effect, and only when this call actually removed it.
            /// </summary>
            public override void Remove<T>(UUID tracked)
            {
                if (!_effects.TryRemove(tracked, out var item)) return;
                OnCollectionChanged(
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            }

            /// <summary>
            /// Enumerates a snapshot of the stored effects.
            /// </summary>
            public override IEnumerator GetEnumerator()
            {
                return _effects.Values.GetEnumerator();
            }
        }
    }
}
