/*
 * Keeps the latest appearance reported for each agent in a thread-safe map keyed by agent ID, and
 * announces every insertion, replacement and removal through CollectionChanged. Appearances arrive
 * either as AvatarAppearance objects or as AvatarAppearanceEventArgs. The event arguments are
 * rebuilt into an AvatarAppearance and sent down the same Add path, and the static extension
 * converts the other way for a given region. Whenever the configuration object reports a property
 * change, the stored configuration reference is replaced.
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

public static class AvatarAppearanceExtensions
{
    /// <summary>
    /// Builds event arguments from a stored appearance; the caller supplies the region, so the
    /// appearance's own Region is not read here.
    /// </summary>
    public static AvatarAppearanceEventArgs ToAppearanceEventArgs(this AvatarAppearance appearance,
        Simulator region) => new(region, appearance.AgentID, appearance.Trial, appearance.Texture, appearance.Face,
        appearance.VisualParams, appearance.Version, appearance.COF, appearance.Flags, appearance.HoverHeight);
}

public class AvatarAppearances : Tracked
{
    /// <summary>
    /// Holds one entry per agent ID, and a newer appearance for the same agent overwrites the older
    /// one.
    /// </summary>
    private readonly ConcurrentDictionary<UUID, AvatarAppearance> _appearances = [];
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public AvatarAppearances(Corrade corrade,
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

    public override Type Type => typeof(AvatarAppearance);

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

    /// <summary>
    /// Throws KeyNotFoundException when the agent has no stored appearance; TryGet is the lookup
    /// that does not throw.
    /// </summary>
    public AvatarAppearance this[UUID agentID] => _appearances[agentID];

    public void Add(AvatarAppearance appearance)
    {
        // An existing entry is overwritten and reported as Replace, carrying both the old and the
        // new appearance so listeners can compare them.
        if (_appearances.TryGetValue(appearance.AgentID, out var _appearance))
        {
            _appearances[appearance.AgentID] = appearance;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                _appearance,
                appearance));
            return;
        }

        // TryAdd fails only if another Add stored this agent between the lookup above and here;
        // that call raises its own event, so this one returns without one.
        if (!_appearances.TryAdd(appearance.AgentID, appearance))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, appearance));
    }

    public void Add(AvatarAppearanceEventArgs args)
    {
        // Copies the event fields onto a new appearance, with the simulator stored as Region, so
        // both input forms share the replace-or-add logic above.
        AvatarAppearance appearance = new()
        {
            AgentID = args.AvatarID,
            VisualParams = args.VisualParams,
            Flags = args.AppearanceFlags,
            Version = args.AppearanceVersion,
            COF = args.COFVersion,
            Texture = args.DefaultTexture,
            Face = args.FaceTextures,
            Trial = args.IsTrial,
            Region = args.Simulator
        };
        Add(appearance);
    }

    private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
    {
        CollectionChanged?.Invoke(this, args);
    }

    /// <summary>
    /// Empties the map without raising CollectionChanged.
    /// </summary>
    public override void Clear()
    {
        _appearances.Clear();
    }

    public override bool TryGet<T>(UUID ID, out T item)
    {
        // Returns true whenever the key exists, even when the stored appearance is not a T and the
        // cast leaves item null.
        if (_appearances.TryGetValue(ID, out var _appearance))
        {
            item = _appearance as T;
            return true;
        }

        item = default;
        return false;
    }

    public override void Remove<T>(UUID tracked)
    {
        if (!_appearances.TryRemove(tracked, out var _appearance))
            return;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, _appearance));
    }

    public override IEnumerator GetEnumerator() => _appearances.Values.GetEnumerator();

    /// <summary>
    /// Dispatches on the runtime type; anything other than an appearance or its event arguments is
    /// ignored.
    /// </summary>
    public override void Add<T>(T tracked)
    {
        switch (tracked)
        {
            case AvatarAppearance appearance:
                Add(appearance);
                return;
            case AvatarAppearanceEventArgs eventArgs:
                Add(eventArgs);
                break;
        }
    }
}
