/*
 * Holds conference sessions in a thread-safe map keyed by session ID, and raises CollectionChanged
 * with Add or Remove whenever an entry is actually inserted or taken out. Whenever the
 * configuration reports a property change, the configuration reference is replaced with the
 * sender, and the subscription is dropped on disposal.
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

public class Conference
{
    public string Name { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Message { get; set; }
    public UUID AgentID { get; set; }
    public UUID SessionID { get; set; }
}

public class Conferences : Tracked
{
    private readonly ConcurrentDictionary<UUID, Conference> _conferences = [];
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public Conferences(Corrade corrade,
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

    public override Type Type => typeof(Conference);

    public override event NotifyCollectionChangedEventHandler CollectionChanged;

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The cast assumes the configuration object raised the event; any other sender throws
        // InvalidCastException.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    public void Add(Conference conference)
    {
        // Entries are keyed by SessionID, so a second conference for a session that is already
        // present is ignored and raises no event.
        if (!_conferences.TryAdd(conference.SessionID, conference))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, conference));
    }

    private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
    {
        CollectionChanged?.Invoke(this, args);
    }

    public override void Clear()
    {
        // Empties the map without any CollectionChanged notification.
        _conferences.Clear();
    }

    public override bool TryGet<T>(UUID ID, out T item)
    {
        // Looks up by session ID and returns true for any key that is present, with item left null
        // if the stored conference is not a T.
        if (_conferences.TryGetValue(ID, out var _conference))
        {
            item = _conference as T;
            return true;
        }

        item = default;
        return false;
    }

    public override void Remove<T>(UUID tracked)
    {
        // Removing an absent session does nothing; only a real removal is announced, and it
        // carries the removed conference.
        if (!_conferences.TryRemove(tracked, out var _conference))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, _conference));
    }

    /// <summary>
    /// Enumerates only the conferences, not their session keys.
    /// </summary>
    public override IEnumerator GetEnumerator() => _conferences.Values.GetEnumerator();

    public override void Add<T>(T tracked) => Add(tracked as Conference);
}
