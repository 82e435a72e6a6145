using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Logging;
using Corrade;

namespace Corrade.Tracking
{
    /// <summary>
    /// A structure for holding teleport lures.
    /// </summary>
    public class TeleportLure
    {
        /// <summary>
        ///     The resident's first name.
        /// </summary>
        public string? FirstName { get; set; } = null;

        /// <summary>
        ///     The resident's last name.
        /// </summary>
        public string? LastName { get; set; } = null;

        /// <summary>
        ///     The agent UUID.
        /// </summary>
        public UUID AgentID { get; set; }

        /// <summary>
        ///     The lure UUID.
        /// </summary>
        public UUID SessionID { get; set; }

        /// <summary>
        ///     The message accompanying the lure.
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// A data structure for managing teleport lures.
    /// </summary>
    public class TeleportLures : Tracked
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// The data structure for managing teleport lures.
        /// </summary>
        private readonly ConcurrentDictionary<UUID, TeleportLure> _lures = new ConcurrentDictionary<UUID, TeleportLure>();

        public TeleportLures(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribed so the configuration field tracks the latest sender; Dispose undoes this.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override Type Type => typeof(TeleportLure);

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }

        /// <summary>
        /// A method for adding a teleport lure to the data structure.
        /// </summary>
        /// <param name="teleportLure">the teleportLure to add</param>
        public void Add(TeleportLure teleportLure)
        {
            // Only add non-existing lures. (see multiple send options in LSL.)
            if (!_lures.TryAdd(teleportLure.SessionID, teleportLure)) return;
            // Lures are keyed by SessionID, not AgentID, so one agent may have several pending
            // lures while a repeated session is ignored.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, teleportLure));
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }

        public override void Add<T>(T tracked)
        {
            // Only TeleportLure instances work here; any other type becomes null and the typed Add
            // then fails reading SessionID.
            Add(tracked as TeleportLure);
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        public override void Clear()
        {
            // No change event is raised, so listeners keep any lures they mirrored.
            _lures.Clear();
        }

        public override bool TryGet<T>(UUID ID, out T item)
        {
            // Lookups use the session UUID, matching the key used by Add.
            if (!_lures.TryGetValue(ID, out var lure))
            {
                item = default(T);
                return false;
            }
            // Returns true with a null item when the stored lure is not a T.
            item = lure as T;
            return true;
        }

        public override void Remove<T>(UUID tracked)
        {
            if (!_lures.TryRemove(tracked, out var lure)) return;
            // A notification is sent only when a lure was really removed.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, lure));
        }

        public override IEnumerator GetEnumerator()
        {
            // Iterates a snapshot of the current lures.
            return _lures.Values.GetEnumerator();
        }
    }
}
