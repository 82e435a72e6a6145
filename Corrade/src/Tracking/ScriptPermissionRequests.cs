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
    /// A structure for holding script permission requests.
    /// </summary>
    public class ScriptPermissionRequest
    {
        /// <summary>
        ///     The item containing the script.
        /// </summary>
        public string? Name { get; set; } = null;

        /// <summary>
        ///     The agent's first name.
        /// </summary>
        public string? FirstName { get; set; } = null;

        /// <summary>
        ///     The agent's last name.
        /// </summary>
        public string? LastName { get; set; } = null;

        /// <summary>
        ///     The agent's UUID.
        /// </summary>
        public UUID AgentID { get; set; }

        /// <summary>
        ///     The scripted object's UUID.
        /// </summary>
        public UUID Item { get; set; }

        /// <summary>
        ///     The entity in whose inventory the object resides.
        /// </summary>
        public UUID Task { get; set; }

        /// <summary>
        ///     The list of requested permissions.
        /// </summary>
        public string[] Permissions { get; set; } = null;

        /// <summary>
        ///     The region where the script is in.
        /// </summary>
        public string Region { get; set; } = null;

        /// <summary>
        ///     The request UUID.
        /// </summary>
        public UUID ID { get; set; }
    }

    /// <summary>
    /// A data structure for managing script permission requests.
    /// </summary>
    public class ScriptPermissionRequests : Tracked
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// The data structure for managing script permission requests.
        /// </summary>
        private readonly ConcurrentDictionary<UUID, ScriptPermissionRequest> _requests = new ConcurrentDictionary<UUID, ScriptPermissionRequest>();

        public ScriptPermissionRequests(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Kept subscribed so the stored configuration follows the latest sender; Dispose must
            // unsubscribe or the configuration keeps this object reachable.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Checked for null since disposal may run on a partly built instance.
            if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override Type Type => typeof(ScriptPermissionRequest);

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }

        /// <summary>
        /// A method for adding a script to the data structure.
        /// </summary>
        /// <param name="scriptPermissionRequest">the scriptPermissionRequest to add</param>
        public void Add(ScriptPermissionRequest scriptPermissionRequest)
        {
            // Only add non-existing requests. (see multiple send options in LSL.)
            if (!_requests.TryAdd(scriptPermissionRequest.ID, scriptPermissionRequest)) return;
            // Raised only for a newly added request ID; a duplicate keeps the first request and
            // sends no notification.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, scriptPermissionRequest));
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }

        public override void Add<T>(T tracked)
        {
            // A value of any other type is cast to null and the typed Add then dereferences it, so
            // callers must pass a ScriptPermissionRequest.
            Add(tracked as ScriptPermissionRequest);
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        public override void Clear()
        {
            // No Reset notification is raised here, so listeners keeping their own view of the
            // requests are not told that it was emptied.
            _requests.Clear();
        }

        public override bool TryGet<T>(UUID ID, out T item)
        {
            if (!_requests.TryGetValue(ID, out var request))
            {
                item = default(T);
                return false;
            }
            // Returns true whenever the ID exists, even when the stored request is not a T and the
            // item comes out null.
            item = request as T;
            return true;
        }

        public override void Remove<T>(UUID tracked)
        {
            if (!_requests.TryRemove(tracked, out var request)) return;
            // The removed request is passed in the event so listeners can see which one left; a
            // missing ID raises nothing.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, request));
        }

        public override IEnumerator GetEnumerator()
        {
            // The values snapshot means callers iterate a fixed copy, unaffected by concurrent
            // adds or removes.
            return _requests.Values.GetEnumerator();
        }
    }
}
