/*
 * Stores pending friendship offers in a thread-safe map keyed by session ID and reports each real
 * insertion or removal to CollectionChanged subscribers. Offers are added directly or through the
 * generic Add<T>, looked up with TryGet and withdrawn with Remove<T>. The configuration reference
 * follows the configuration object's property-change events until disposal unsubscribes.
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
using OpenMetaverse.Types;

namespace Corrade.Tracking;

public class FriendshipOffer
{
    public UUID AgentID { get; set; }
    public string FirstName { get; set; }

    public string LastName { get; set; }

    public UUID SessionID { get; set; }
}

public class FriendshipOffers : Tracked
{
    private readonly ConcurrentDictionary<UUID, FriendshipOffer> _offers = [];
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public FriendshipOffers(Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }
    
    public override Type Type => typeof(FriendshipOffer);

    public override event NotifyCollectionChangedEventHandler CollectionChanged;

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Replaces the configuration with the sender; a sender of another type throws
        // InvalidCastException.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    public void Add(FriendshipOffer friendshipOffer)
    {
        // Offers are keyed by SessionID, and a repeated session is ignored without raising an
        // event.
        if (!_offers.TryAdd(friendshipOffer.SessionID, friendshipOffer))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, friendshipOffer));
    }

    private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
    {
        CollectionChanged?.Invoke(this, args);
    }

    public override void Add<T>(T tracked) => Add(tracked as FriendshipOffer);

    public override void Clear()
    {
        // Clears every offer without raising CollectionChanged.
        _offers.Clear();
    }

    public override bool TryGet<T>(UUID ID, out T item)
    {
        // Returns true whenever the session is present, even if the cast to T leaves item null.
        if (_offers.TryGetValue(ID, out var _offer))
        {
            item = _offer as T;
            return true;
        }

        item = default;
        return false;
    }

    public override void Remove<T>(UUID tracked)
    {
        // Nothing is announced when the session is absent; otherwise the removed offer is sent
        // with the Remove notification.
        if (!_offers.TryRemove(tracked, out var _offer))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, _offer));
    }

    /// <summary>
    /// Yields the stored offers, not their session keys.
    /// </summary>
    public override IEnumerator GetEnumerator() => _offers.Values.GetEnumerator();
}
