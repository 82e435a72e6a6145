/*
 * Finds every type in the running assembly that derives from Event, tries to build one instance of
 * each through a four-argument constructor, and keeps the instances in a set while this object
 * lives. Loading happens inside the constructor, so each event's subscriptions are active as soon
 * as construction returns. Dispose is the only path that unloads them. The class is also its own
 * enumerator: Current, MoveNext and Reset share one lazily made cursor, while GetEnumerator hands
 * out an independent enumerator over the same set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;

namespace Corrade.Events
{
    public class EventAssemblies : IEnumerable<Event>, IEnumerator<Event>, IDisposable
    {
        /// <summary>
        /// Passed unchanged into every event that LoadAssemblies builds.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private readonly HashSet<Event> _events = new HashSet<Event>();
        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Number of events added by the last load, changed only through Interlocked calls and read
        /// through Count.
        /// </summary>
        private int _count;
        /// <summary>
        /// Set by the first Dispose call, so any later call returns without unsubscribing or
        /// unloading a second time.
        /// </summary>
        private bool _disposing;

        public EventAssemblies(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            // Listen for configuration changes.
            _configuration.PropertyChanged += Configuration_PropertyChanged;

            // Load the assembly versions.
            LoadAssemblies();
        }

        public int Count => _count;

        /// <summary>
        /// Made on first use and shared by Current and MoveNext; Reset discards it.
        /// </summary>
        private IEnumerator<Event> Enumerator => _enumerator ?? (_enumerator = _events.GetEnumerator());

        /// <summary>
        /// Null until Current or MoveNext first needs it; Reset sets it back to null so the next
        /// use starts a fresh pass over the set.
        /// </summary>
        private IEnumerator<Event> _enumerator;

        public void Dispose()
        {
            if (_disposing)
                return;

            _disposing = true;
            // Unsubscribes before unloading, so configuration changes no longer reach this object
            // while its events are being disposed.
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
            UnloadAssemblies();
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>the assemblies</returns>
        public IEnumerator<Event> GetEnumerator()
        {
            // Each call gets a new enumerator, separate from the shared cursor behind Current and
            // MoveNext, so a foreach over this object does not move that cursor.
            return _events.GetEnumerator();
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>the assemblies</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Event Current => Enumerator.Current;

        object IEnumerator.Current => Enumerator.Current;

        public bool MoveNext()
        {
            return Enumerator.MoveNext();
        }

        public void Reset()
        {
            _enumerator = null;
        }

        /// <summary>
        /// Handles configuration changes.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copy back the configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        ///     Unloads loaded assemblies.
        /// </summary>
        private void UnloadAssemblies()
        {
            // Stop all the event callbacks.
            var events = new List<Event>(_events);
            // The loop walks a copy of the set, so disposing an event cannot change the collection
            // being walked. Each item has its own try, so one failing disposal does not stop the
            // rest. For example, with three events where the second throws a general exception,
            // that error is logged and the third is still disposed.
            for (var i = 0; i < events.Count; ++i)
                try
                {
                    if (events[i] != null)
                    {
                        _log.Debug(new LogMessage(Strings.Disposing_assembly, "Event", events[i].GetType().Name));
                        events[i].Dispose();
                        events[i] = null;
                    }
                }
                catch (NullReferenceException)
                {
                }
                catch (ObjectDisposedException)
                {
                    // An event that reports it is already disposed counts as handled, and its slot
                    // is cleared like a normal disposal.
                    events[i] = null;
                }
                catch (Exception ex)
                {
                    _log.Error(new LogMessage(Strings.Errors_encountered_whilst_disposing_object, ex.Message), ex);
                }

            // Empties the set once every event has been attempted, whether or not its disposal
            // succeeded.
            _events.Clear();
        }

        /// <summary>
        ///     Loads assembly modules into an immutable set.
        /// </summary>
        private void LoadAssemblies()
        {
            // The count starts from zero on every load.
            Interlocked.Exchange(ref _count, 0);
            foreach (var type in Assembly.GetExecutingAssembly()
                         .GetTypes()
                         .Where(type => type.IsSubclassOf(typeof(Event))))
                try
                {
                    // Only types with a constructor taking exactly (Corrade, configuration, Log,
                    // CancellationToken), in that order, can be built. For any other type,
                    // GetConstructor returns null, the null-conditional skips Invoke, and the
                    // check below throws an error that the catch logs.
                    var assembly = (Event) type.GetConstructor(
                        [
                            typeof(Corrade),
                            typeof(CorradeConfiguration.CorradeConfiguration),
                            typeof(Log),
                            typeof(CancellationToken)
                        ])?.Invoke([_corrade, _configuration, _log, _cancellationToken]);
                    if (assembly == null)
                        throw new ArgumentException(Strings.Could_not_create_assembly);

                    // An instance the set already holds is logged as a warning, disposed so that
                    // its subscriptions are removed, and not counted.
                    if (_events.Contains(assembly))
                    {
                        _log.Warn(new LogMessage(Strings.Unable_to_register_assembly, type.Assembly.GetName()));
                        assembly.Dispose();
                        continue;
                    }

                    _events.Add(assembly);
                    Interlocked.Increment(ref _count);
                }
                catch (Exception ex)
                {
                    // A failure for one type is logged with that type, and the loop moves on to
                    // the next type.
                    _log.Error(new LogMessage(Strings.Could_not_instantiate_assembly, type, ex.Message), ex);
                }

            // Reports how many events were added, which leaves out duplicates and failed types.
            _log.Info(new LogMessage(Strings.Registering_events, Count));
        }
    }
}
