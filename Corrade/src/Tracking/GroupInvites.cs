/*
 * Records group invitations in a thread-safe map keyed by session ID and raises CollectionChanged
 * for each invitation actually added or removed. Each invitation holds the inviting agent, the
 * group and the fee, and it cannot be changed once it has been built. The configuration reference
 * is refreshed from property-change events, and disposal detaches that handler.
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

public class GroupInvite
{
    /// <summary>
    /// Init-only setters mean an invite's fields are fixed once its object initializer completes.
    /// </summary>
    public string FirstName { get; init; }
    public string LastName { get; init; }
    public UUID AgentID { get; init; }
    public UUID SessionID { get; init; }
    public OpenMetaverse.Group Group { get; init; }
    public int Fee { get; init; }
}

public class GroupInvites : Tracked
{
    private readonly ConcurrentDictionary<UUID, GroupInvite> _invites = [];
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public GroupInvites(Corrade corrade,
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

    public override Type Type => typeof(GroupInvite);

    public override event NotifyCollectionChangedEventHandler CollectionChanged;

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Swaps in the sender as the configuration; the cast throws InvalidCastException if the
        // sender is anything else.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    public void Add(GroupInvite groupInvite)
    {
        // Invites are keyed by SessionID, so a duplicate session is dropped silently with no Add
        // notification.
        if (!_invites.TryAdd(groupInvite.SessionID, groupInvite))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, groupInvite));
    }

    private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
    {
        CollectionChanged?.Invoke(this, args);
    }

    public override void Add<T>(T tracked) => Add(tracked as GroupInvite);

    public override void Clear()
    {
        // Removes every invite without notifying CollectionChanged subscribers.
        _invites.Clear();
    }

    public override bool TryGet<T>(UUID ID, out T item)
    {
        // Returns true for any stored session, even when the invite is not a T and item ends up
        // null.
        if (_invites.TryGetValue(ID, out var _invite))
        {
            item = _invite as T;
            return true;
        }

        item = default;
        return false;
    }

    public override void Remove<T>(UUID tracked)
    {
        // An absent session is a no-op, and a real removal is reported with the removed invite.
        if (!_invites.TryRemove(tracked, out var _invite))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, _invite));
    }

    /// <summary>
    /// Enumerates the invites themselves, not their session keys.
    /// </summary>
    public override IEnumerator GetEnumerator() => _invites.Values.GetEnumerator();
}
