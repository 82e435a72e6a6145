/*
 * Keeps incoming script dialogs in a concurrent dictionary keyed by dialog ID, and raises
 * CollectionChanged when an entry is added or removed. The generic Tracked overrides forward to,
 * or mirror, the typed operations, so a dialog is stored once however many times it arrives.
 * Whenever the configuration raises PropertyChanged, the stored reference is swapped for the
 * sender, and Dispose detaches that handler.
 */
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
    /// A data structure for managing incoming script dialogs.
    /// </summary>
    public class ScriptDialogs : Tracked
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// The data structure for managing incoming script dialogs.
        /// </summary>
        private readonly ConcurrentDictionary<UUID, ScriptDialog> _dialogs = new ConcurrentDictionary<UUID, ScriptDialog>();

        public ScriptDialogs(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The configuration holds a reference to this handler, so Dispose has to run to drop
            // the subscription.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override Type Type => typeof(ScriptDialog);

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any property change replaces the stored configuration with the instance that raised
            // the event; the event arguments are not read.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }

        /// <summary>
        /// A method for adding an object to the data structure.
        /// </summary>
        /// <param name="scriptDialog">the scriptDialog to add</param>
        public void Add(ScriptDialog scriptDialog)
        {
            // Only add non-existing dialogs. (see multiple send options in LSL.)
            if (!_dialogs.TryAdd(scriptDialog.ID, scriptDialog)) return;
            // Raised only when TryAdd succeeded, so a duplicate ID triggers no event.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, scriptDialog));
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }

        public override void Add<T>(T tracked)
        {
            Add(tracked as ScriptDialog);
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        public override void Clear()
        {
            // Empties the dictionary without raising CollectionChanged.
            _dialogs.Clear();
        }

        public override bool TryGet<T>(UUID ID, out T item)
        {
            if (!_dialogs.TryGetValue(ID, out var dialog))
            {
                // On a miss the out value is default(T), which is null because T is constrained to
                // a reference type.
                item = default(T);
                return false;
            }
            // If T is not compatible with ScriptDialog the cast gives null, and the method still
            // returns true.
            item = dialog as T;
            return true;
        }

        public override void Remove<T>(UUID tracked)
        {
            if (!_dialogs.TryRemove(tracked, out var dialog)) return;
            // The Remove event carries the removed dialog; an unknown ID returns quietly with no
            // event.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, dialog));
        }

        public override IEnumerator GetEnumerator()
        {
            // ConcurrentDictionary.Values is a snapshot taken when read, so adds or removes made
            // later do not show up in this enumeration.
            return _dialogs.Values.GetEnumerator();
        }
    }
}
