using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Logging;
using Corrade.Properties;
using Corrade;

namespace Corrade.Tracking
{
    /// <summary>
    ///     Loads and maintains the list of structures that can be tracked in Corrade.
    /// </summary>
    public class TrackedAssemblies : IEnumerable<Tracked>, IEnumerator<Tracked>
    {
        private readonly CancellationToken _cancellationToken;

        private readonly Corrade _corrade;

        private readonly Log _log;
        private volatile bool _areLoaded;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private int _count;
        private bool _disposing;

        public TrackedAssemblies(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            TrackedAssembliesLoaded += OnTrackedAssembliesLoaded;
            LoadAssemblies();
        }

        /// <summary>
        /// The number of loaded tracked structures.
        /// </summary>
        public int Count => _count;

        /// <summary>
        /// Indicates whether structures have been loaded.
        /// </summary>
        public bool AreLoaded
        {
            get => _areLoaded;
            set => _areLoaded = value;
        }

        #region IDisposable Support

        public void Dispose()
        {
            // Repeated Dispose calls do nothing after the first.
            if (_disposing) return;
            _disposing = true;
            UnloadAssemblies();
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        #endregion

        #region IEnumerable Support

        /// <summary>
        /// Returns a list of tracked assemblies.
        /// </summary>
        /// <returns>An enumerator with the collection of tracked assemblies.</returns>
        public IEnumerator<Tracked> GetEnumerator()
        {
            // Each call returns a fresh enumerator, apart from the one MoveNext and Current share.
            return _tracked.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IEnumerator Support

        public Tracked Current => Enumerator.Current;

        object IEnumerator.Current => Enumerator.Current;

        public bool MoveNext()
        {
            return Enumerator.MoveNext();
        }

        public void Reset()
        {
            _enumerator = null;
        }

        #endregion

        /// <summary>
        /// Notifies the class that the assemblies have been loaded.
        /// </summary>
        public event EventHandler TrackedAssembliesLoaded;

        /// <summary>
        /// Notifies the class that the assemblies have been unloaded.
        /// </summary>
        public event EventHandler TrackedAssembliesUnLoaded;

        /// <summary>
        /// The enumerator for the collection of tracked assemblies.
        /// </summary>
        private IEnumerator<Tracked> Enumerator => _enumerator ?? (_enumerator = _tracked.Values.GetEnumerator());

        private IEnumerator<Tracked> _enumerator;

        /// <summary>
        /// The collection of tracked assemblies.
        /// </summary>
        private readonly ConcurrentDictionary<Type, Tracked> _tracked = new ConcurrentDictionary<Type, Tracked>();

        /// <summary>
        ///     Retrieves a tracked assembly.
        /// </summary>
        /// <param name="trackedAssembly">the requested assembly</param>
        /// <returns>true if the assembly could be found</returns>
        public bool TryGetAssembly<T>(out Tracked trackedAssembly)
        {
            return _tracked.TryGetValue(typeof(T), out trackedAssembly);
        }

        /// <summary>
        /// Addds a tracked structure.
        /// </summary>
        /// <param name="tracked">the structure to be added</param>
        public void Add<T>(T tracked) where T : class
        {
            // After cancellation or disposal, adds are ignored rather than touching registries
            // being torn down.
            if (_cancellationToken.IsCancellationRequested || _disposing) return;
            if (_tracked.TryGetValue(typeof(T), out var trackedAssembly))
                trackedAssembly.Add(tracked);
        }

        /// <summary>
        /// Attempts to remove the tracked structure by UUID.
        /// </summary>
        /// <param name="ID">the UUID for which to remove the tracked structure</param>
        public void Remove<T>(UUID ID) where T : class
        {
            if (_cancellationToken.IsCancellationRequested || _disposing) return;
            if (_tracked.TryGetValue(typeof(T), out var trackedAssembly))
                trackedAssembly.Remove<T>(ID);
        }

        /// <summary>
        /// Attempts to retrieve a tracked structure by UUID.
        /// </summary>
        /// <param name="ID">the UUID for which to return the tracked structure</param>
        /// <param name="tracked">a tracked structure or null</param>
        /// <returns>true if the structure was found</returns>
        public bool TryGet<T>(UUID ID, out T tracked) where T : class
        {
            if (_cancellationToken.IsCancellationRequested || _disposing)
            {
                tracked = null;
                return false;
            }
            // Both the registry lookup and the item lookup must succeed; otherwise tracked is
            // reset to null.
            if (_tracked.TryGetValue(typeof(T), out var trackedAssembly) && trackedAssembly.TryGet(ID, out tracked))
                return true;
            tracked = null;
            return false;
        }

        /// <summary>
        /// Retrieves the list of tracked structures.
        /// </summary>
        /// <returns>a list of tracked structures</returns>
        public IEnumerable<T> List<T>()
        {
            // This is an iterator, so these checks run when enumeration starts, not when List is
            // called.
            if (_cancellationToken.IsCancellationRequested) yield break;
            if (_disposing) yield break;
            if (!_tracked.TryGetValue(typeof(T), out var trackedAssembly)) yield break;
            // The cast throws InvalidCastException if T does not match the registry's item type.
            foreach (var item in trackedAssembly) yield return (T)item;
        }

        /// <summary>
        /// Clears the list of tracked structures.
        /// </summary>
        public void Clear<T>()
        {
            if (_cancellationToken.IsCancellationRequested || _disposing) return;
            if (_tracked.TryGetValue(typeof(T), out var trackedAssembly))
                trackedAssembly.Clear();
        }

        private void OnTrackedAssembliesLoaded(object sender, EventArgs e)
        {
            AreLoaded = true;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private void UnloadAssemblies()
        {
            // Get a copy of tracked assemblies to unload.
            var tracked = new List<Tracked>(_tracked.Values);
            for (var i = 0; i < tracked.Count; i++)
            {
                // The assembly may have been disposed or have everything
                // determined for it at this point by someone
                try
                {
                    if (tracked[i] != null)
                    {
                        _log.Debug(new LogMessage(Strings.Disposing_assembly, @"Tracked", tracked[i].GetType().Name));
                        // Dispose of the assembly.
                        tracked[i].Dispose();
                        // Invalidate the entry.
                        tracked[i] = null;
                    }
                }
                catch (NullReferenceException)
                {
                    //ignored
                }
                catch (ObjectDisposedException)
                {
                    // Invalidate the entry.
                    tracked[i] = null;
                }
                catch (Exception ex)
                {
                    _log.Error(new LogMessage(Strings.Errors_encountered_whilst_disposing_object, ex.Message), ex);
                }
            }
            // The dictionary is emptied only after every registry has been disposed, so lookups
            // meanwhile may still find disposed ones.
            _tracked.Clear();
            TrackedAssembliesUnLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Loads the list of tracked structure assemblies.
        /// </summary>
        private void LoadAssemblies()
        {
            // The count is reset so it reflects only this load pass.
            Interlocked.Exchange(ref _count, 0);
            foreach (var trackedAssemblyType in Assembly.GetExecutingAssembly().GetTypes()
                         .Where(type => type.IsSubclassOf(typeof(Tracked))))
                try
                {
                    // Every Tracked subclass in this assembly must have a public constructor with
                    // exactly these four parameters; without one, Invoke is skipped, the result is
                    // null and the type is logged as failed.
                    if (!(trackedAssemblyType.GetConstructor([
                              typeof(Corrade),
                              typeof(CorradeConfiguration.CorradeConfiguration),
                              typeof(Log),
                              typeof(CancellationToken)
                          ])?.Invoke(new object[]
                          {
                              _corrade,
                              _configuration,
                              _log,
                              _cancellationToken
                          }) is Tracked trackedObject))
                        throw new ArgumentException(Strings.Could_not_create_assembly);


                    // Registries are keyed by the item type they hold; a second registry for the
                    // same type is disposed and not counted.
                    if (!_tracked.TryAdd(trackedObject.Type, trackedObject))
                    {
                        _log.Warn(new LogMessage(Strings.Unable_to_register_assembly, trackedObject.Type));
                        trackedObject?.Dispose();
                        continue;
                    }
                    // Interlocked keeps the count exact if loading ever overlaps with Count being
                    // read.
                    Interlocked.Increment(ref _count);
                }
                catch (Exception ex)
                {
                    _log.Error(
                        new LogMessage(Strings.Could_not_instantiate_assembly, trackedAssemblyType, ex.Message), ex);
                }
            _log.Info(new LogMessage(Strings.Registering_tracked_assemblies, Count));
            // The handler wired in the constructor sets AreLoaded, so it turns true even if some
            // types failed to load.
            TrackedAssembliesLoaded?.Invoke(this, EventArgs.Empty);
        }
    }
}
