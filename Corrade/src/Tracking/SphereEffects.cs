/*
 * Holds active sphere effects keyed by effect UUID and drops each one once the current time passes
 * its Termination. The constructor starts a background loop that wakes after a fixed delay, scans
 * the dictionary and removes expired effects, raising a Remove notification for each; Add and
 * Remove raise matching notifications. The loop stops when either the token passed in or the
 * class's own token source is cancelled. Dispose cancels the latter and then blocks until the loop
 * has finished.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using static Corrade.Constants.Grid;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Helpers.Globalization;
using Corrade;

namespace Corrade.Tracking
{
    /// <summary>
    /// A structure for holding sphere effects.
    /// </summary>
    public class SphereEffect
    {
        /// <summary>
        /// The transparency.
        /// </summary>
        public float Alpha { get; set; }

        /// <summary>
        /// The color.
        /// </summary>
        public Vector3 Color { get; set; }

        /// <summary>
        /// The duration in seconds for which the sphere should be shown.
        /// </summary>
        public float Duration { get; set; }

        /// <summary>
        /// The UUID of the effect.
        /// </summary>
        public UUID Effect { get; set; }

        /// <summary>
        /// The offset vector of the sphere.
        /// </summary>
        public Vector3d Offset { get; set; }

        /// <summary>
        /// The effect termination.
        /// </summary>
        public DateTime Termination { get; set; }
    }

    /// <summary>
    /// A data structure for managing sphere effects.
    /// </summary>
    public class SphereEffects : Tracked
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Handle to the expiry loop, kept so Dispose can wait for it to end.
        /// </summary>
        private Task _expireEffectsTask;
        /// <summary>
        /// Cancelled only by Dispose; inside ExpireEffects it is linked with the outer token, so
        /// either one ends the loop.
        /// </summary>
        private CancellationTokenSource _localCancellationTokenSource;

        /// <summary>
        /// The data structure for managing sphere effects.
        /// </summary>
        private readonly ConcurrentDictionary<UUID, SphereEffect> _effects = new ConcurrentDictionary<UUID, SphereEffect>();

        public SphereEffects(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Must exist before the loop starts, because its token is passed straight into
            // ExpireEffects.
            _localCancellationTokenSource = new CancellationTokenSource();
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            // Not awaited: the method returns at its first await and the loop carries on by
            // itself, while the stored Task lets Dispose wait for it.
            _expireEffectsTask = ExpireEffects(new[]
            {
                _cancellationToken, _localCancellationTokenSource.Token
            });
        }
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            // Cancelling first makes the pending Task.Delay throw OperationCanceledException,
            // which ExpireEffects swallows, so the Wait below returns promptly instead of sitting
            // through further cycles.
            _localCancellationTokenSource?.Cancel();
            if (_expireEffectsTask is not null)
            {
                // With CancellationToken.None the wait has no cancellation of its own; it returns
                // only once the loop task has completed.
                _expireEffectsTask.Wait(CancellationToken.None);
                _expireEffectsTask.Dispose();
                _expireEffectsTask = null;
            }
            base.Dispose(disposing);
        }

        public override Type Type => typeof(SphereEffect);

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }

        /// <summary>
        /// Add a sphere effect to be managed.
        /// </summary>
        /// <param name="effect">the sphere effect that will be managed</param>
        public void Add(SphereEffect effect)
        {
            // Keyed by effect.Effect, so a second effect with the same UUID is dropped and raises
            // no event.
            if (!_effects.TryAdd(effect.Effect, effect)) return;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, effect));
        }

        private async Task ExpireEffects(CancellationToken[] cancellationTokens)
        {
            try
            {
                // The linked source is cancelled as soon as any of the given tokens is, and the
                // using declaration disposes it when the method exits.
                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens);
                {
                    var cancellationToken = cancellationTokenSource.Token;
                    do
                    {
                        // The delay comes before each scan, so an effect can outlive its
                        // Termination by up to one delay period.
                        await Task.Delay(VIEWER.EFFECT_EXPIRATION_MILLISECONDS, cancellationToken);
                        if (_effects.Any())
                        {
                            // A ConcurrentDictionary may be enumerated while entries are removed,
                            // so expired effects can be taken out during this loop without copying
                            // first.
                            foreach (var effect in _effects.Values)
                            {
                                // If the current time is past the termination time, remove the effect.
                                if (DateTime.Compare(DateTime.Now.ToUTC(), effect.Termination) > 0)
                                {
                                    // TryRemove can lose to a concurrent Remove<T> on the same
                                    // UUID; only the call that actually removed the entry raises
                                    // the event, so no effect is reported twice.
                                    if (_effects.TryRemove(effect.Effect, out var _))
                                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, effect));
                                }
                            }
                        }
                    } while (!cancellationToken.IsCancellationRequested);
                }
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
            {
                //ignore
            }
            catch (Exception ex)
            {
                // Any other exception is logged and ends the loop, after which effects are no
                // longer expired automatically.
                _log.Error(new LogMessage(Strings.Sphere_effect_expiration_thread_failure, ex.Message), ex);
            }
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }

        public override IEnumerator GetEnumerator()
        {
            // Enumerates a snapshot of the effects taken when Values is read.
            return _effects.Values.GetEnumerator();
        }

        public override void Add<T>(T tracked)
        {
            Add(tracked as SphereEffect);
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        public override void Clear()
        {
            // Empties the dictionary without raising CollectionChanged.
            _effects.Clear();
        }

        public override bool TryGet<T>(UUID ID, out T item)
        {
            if (!_effects.TryGetValue(ID, out var effect))
            {
                item = default(T);
                return false;
            }
            // If T is not compatible with SphereEffect the cast gives null, and the method still
            // returns true.
            item = effect as T;
            return true;
        }

        public override void Remove<T>(UUID tracked)
        {
            if (!_effects.TryRemove(tracked, out var effect)) return;
            // The Remove event carries the removed effect; an unknown UUID returns with no event.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, effect));
        }
    }
}
