/*
 * A concurrent collection of point-at effects keyed by their Effect ID, exposed through the
 * Tracked interface. Adds and removes that change the set raise CollectionChanged.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Tracking
{
    public class PointAtEffects : Tracked
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Keyed by PointAtEffect.Effect, so two effects with the same effect ID cannot both be
        /// held.
        /// </summary>
        private readonly ConcurrentDictionary<UUID, PointAtEffect> _effects = new();

        public PointAtEffects(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override Type Type => typeof(PointAtEffect);

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Replaces the stored configuration with the instance that raised the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// An effect whose ID is already stored is ignored, and no event is raised for it.
        /// </summary>
        public void Add(PointAtEffect effect)
        {
            if (!_effects.TryAdd(effect.Effect, effect))
                return;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, effect));
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }

        public override void Add<T>(T tracked)
        {
            Add(tracked as PointAtEffect);
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Empties the set without raising CollectionChanged.
        /// </summary>
        public override void Clear()
        {
            _effects.Clear();
        }

        /// <summary>
        /// Returns true whenever the ID is present; item is null when the stored effect is not a T.
        /// </summary>
        public override bool TryGet<T>(UUID ID, out T item)
        {
            _ = _effects.TryGetValue(ID, out var effect);
            if (effect is not null)
            {
                item = effect as T;
                return true;
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Only a removal that actually happened raises the Remove event, carrying the removed
        /// effect.
        /// </summary>
        public override void Remove<T>(UUID tracked)
        {
            if (!_effects.TryRemove(tracked, out var pointAt))
                return;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, pointAt));
        }

        public override IEnumerator GetEnumerator()
        {
            return _effects.Values.GetEnumerator();
        }
    }
}
