/*
 * Keeps received group notices in a thread-safe map keyed by session ID, announcing each notice
 * that is actually added or removed through CollectionChanged. A notice records the sender's name,
 * the group, the subject and message, and whether it has an attachment of a given asset type in a
 * given folder. The configuration reference tracks the configuration object's property-change
 * events until Dispose unsubscribes.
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

public class GroupNotice
{
    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string AgentID { get; set; }

    public AssetType AssetType { get; set; }

    public bool Attachment { get; set; }

    public OpenMetaverse.Group Group { get; set; }

    public string Message { get; set; }

    public string Subject { get; set; }

    public UUID SessionID { get; set; }
    public UUID FolderID { get; set; }
}

public class GroupNotices : Tracked
{
    private readonly ConcurrentDictionary<UUID, GroupNotice> _notices = [];
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public GroupNotices(Corrade corrade,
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

    public override Type Type => typeof(GroupNotice);

    public override event NotifyCollectionChangedEventHandler CollectionChanged;

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Takes the sender as the new configuration; the cast throws InvalidCastException for any
        // other sender type.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
    
    public void Add(GroupNotice groupNotice)
    {
        // Notices are keyed by SessionID, and a notice for a session already stored is ignored
        // without raising an event.
        if (!_notices.TryAdd(groupNotice.SessionID, groupNotice))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, groupNotice));
    }

    private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
    {
        CollectionChanged?.Invoke(this, args);
    }

    public override void Add<T>(T tracked) => Add(tracked as GroupNotice);

    public override void Clear()
    {
        // Drops all notices without raising CollectionChanged.
        _notices.Clear();
    }

    public override bool TryGet<T>(UUID ID, out T item)
    {
        // Looks up by session ID and returns true whenever the key exists, leaving item null if
        // the notice is not a T.
        if (_notices.TryGetValue(ID, out var _notice))
        {
            item = _notice as T;
            return true;
        }

        item = default;
        return false;
    }

    public override void Remove<T>(UUID tracked)
    {
        // Removing an unknown session does nothing; only a real removal raises Remove with the
        // removed notice.
        if (!_notices.TryRemove(tracked, out var _notice))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, _notice));
    }

    /// <summary>
    /// Enumerates the notices, not their session keys.
    /// </summary>
    public override IEnumerator GetEnumerator() => _notices.Values.GetEnumerator();
}
