/*
 * Tracks beam effects keyed by effect ID and expires them in the background once their termination
 * time has passed. The constructor starts ExpireEffects, which wakes on a fixed interval. On each
 * pass it removes every effect whose Termination is earlier than the current time and raises a
 * Remove notification for it, while Add and Remove<T> raise their own Add and Remove
 * notifications. Disposal cancels a private token source and blocks until the expiry loop has
 * returned, so no expiry notification fires after Dispose completes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Helpers.Globalization;
using Corrade.Logging;
using Corrade.Properties;
using Strings = Corrade.Properties.Strings;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Tracking;

public class BeamEffect
{
    public float Alpha { get; set; }
    public Vector3 Color { get; set; }
    public float Duration { get; set; }
    public UUID Effect { get; set; }
    public Vector3d Offset { get; set; }
    public UUID Source { get; set; }
    public UUID Target { get; set; }
    /// <summary>
    /// Marks the point after which the expiry loop drops the effect; it is compared against
    /// DateTime.Now passed through ToUTC.
    /// </summary>
    public DateTime Termination { get; set; }
}

public class BeamEffects : Tracked
{
    private readonly ConcurrentDictionary<UUID, BeamEffect> _effects = [];
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Task _expireEffectTask;
    /// <summary>
    /// Lets Dispose stop the expiry loop independently of the token passed in by the caller.
    /// </summary>
    private CancellationTokenSource _localCancellationTokenSource;
    
    public override Type Type => typeof(BeamEffect);
    public override event NotifyCollectionChangedEventHandler CollectionChanged;
    
    public BeamEffects(Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _localCancellationTokenSource = new CancellationTokenSource();
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        // The loop listens to a token linked to both the caller's token and the local source, so
        // cancelling either one stops it.
        _expireEffectTask = ExpireEffects([_cancellationToken, _localCancellationTokenSource.Token]);
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        // Cancelling first makes the pending Task.Delay throw, which the loop swallows, so the
        // Wait below returns instead of blocking until the caller's token is cancelled.
        _localCancellationTokenSource?.Cancel();
        if (_expireEffectTask is not null)
        {
            _expireEffectTask.Wait(CancellationToken.None);
            _expireEffectTask.Dispose();
            _expireEffectTask = null;
        }

        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    public void Add(BeamEffect effect)
    {
        // A second effect with the same ID is dropped without any notification.
        if (!_effects.TryAdd(effect.Effect, effect))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, effect));
    }

    private async Task ExpireEffects(CancellationToken[] cancellationTokens)
    {
        try
        {
            using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens);
            var cancellationToken = cancellationTokenSource.Token;
            do
            {
                // The wait comes before the first scan, so an effect is removed no sooner than one
                // interval after the loop starts, and roughly up to one interval after its
                // Termination.
                await Task.Delay(Constants.Grid.VIEWER.EFFECT_EXPIRATION_MILLISECONDS, cancellationToken);
                if (!_effects.Any())
                    continue;
                foreach (var effect in _effects.Values)
                {
                    // Keeps effects whose Termination is at or after now: with Termination at 10.0
                    // s, a scan at 10.0 s keeps the effect and a scan at 10.5 s removes it.
                    if (DateTime.Compare(DateTime.Now.ToUTC(), effect.Termination) <= 0)
                        continue;
                
                    // If Remove<T> took the effect between enumeration and here, TryRemove fails
                    // and no second Remove notification is raised.
                    if (!_effects.TryRemove(effect.Effect, out _))
                        continue;
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                        effect));
                }
            } while (!cancellationToken.IsCancellationRequested);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop after it is logged, and from then on no effect
            // expires.
            _log.Error(new LogMessage(Strings.Beam_effect_expiration_thread_failure, ex.Message), ex);
        }
    }

    private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
    {
        CollectionChanged?.Invoke(this, args);
    }

    public override void Clear()
    {
        _effects.Clear();
    }

    public override bool TryGet<T>(UUID ID, out T item)
    {
        if (_effects.TryGetValue(ID, out var _effect))
        {
            item = _effect as T;
            return true;
        }

        item = default;
        return false;
    }

    public override void Remove<T>(UUID tracked)
    {
        if (!_effects.TryRemove(tracked, out var _effect))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, _effect));
    }

    public override IEnumerator GetEnumerator() => _effects.Values.GetEnumerator();

    public override void Add<T>(T tracked) => Add(tracked as BeamEffect);
}
