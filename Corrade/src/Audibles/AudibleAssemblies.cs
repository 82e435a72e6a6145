/*
 * Finds every Audible subclass in the running assembly by reflection, creates one instance of
 * each, and keeps them in a dictionary keyed by the ChatType each declares. Each chat event is
 * then routed to the matching instance. Loading happens once in the constructor; unloading happens
 * once in Dispose, which also detaches the configuration handler. There are two ways to enumerate:
 * GetEnumerator gives a fresh pass over the instances, while Current, MoveNext and Reset drive a
 * single shared cursor kept in a field.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Audibles
{
    public class AudibleAssemblies : IEnumerable<Audible>, IEnumerator<Audible>, IDisposable
    {
        /// <summary>
        /// One handler per ChatType. Because loading uses TryAdd, the first instance registered for
        /// a type keeps the slot.
        /// </summary>
        private readonly ConcurrentDictionary<ChatType, Audible> _audibles = new ConcurrentDictionary<ChatType, Audible>();
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Number of instances registered by the last load, changed only through Interlocked.
        /// </summary>
        private int _count;
        /// <summary>
        /// Set by the first Dispose call. It makes later Dispose calls return at once and makes
        /// Execute return without running anything.
        /// </summary>
        private bool _disposing;

        public AudibleAssemblies(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            // Add configuration changed event handler.
            _configuration.PropertyChanged += Configuration_PropertyChanged;

            // Load all audible assemblies.
            LoadAssemblies();
        }

        public int Count => _count;

        /// <summary>
        ///     The enumerator for the assemblies.
        /// </summary>
        private IEnumerator<Audible> Enumerator => _enumerator ?? (_enumerator = _audibles.Values.GetEnumerator());

        /// <summary>
        /// Cursor behind Current and MoveNext. It is built from the dictionary's values on first
        /// use and kept until Reset clears it; GetEnumerator never touches it.
        /// </summary>
        private IEnumerator<Audible> _enumerator;

        public void Dispose()
        {
            if (_disposing)
                return;

            _disposing = true;

            // Remove configuration changed event handler.
            _configuration.PropertyChanged -= Configuration_PropertyChanged;

            // Unload all assemblies.
            UnloadAssemblies();
        }

        /// <summary>
        ///     Return an enumerator over the assemblies.
        /// </summary>
        /// <returns>the assemblies</returns>
        public IEnumerator<Audible> GetEnumerator()
        {
            return _audibles.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        ///     Returns the current assembly.
        /// </summary>
        public Audible Current => Enumerator.Current;

        /// <summary>
        ///     Returns the current assembly.
        /// </summary>
        object IEnumerator.Current => Enumerator.Current;

        /// <summary>
        ///     Advance to the next assembly.
        /// </summary>
        public bool MoveNext()
        {
            return Enumerator.MoveNext();
        }

        /// <summary>
        ///     Reset the enumerator.
        /// </summary>
        public void Reset()
        {
            // With the cursor dropped, the next Current or MoveNext builds a new enumerator that
            // starts before the first instance.
            _enumerator = null;
        }

        /// <summary>
        ///     Called when the configuration was changed.
        /// </summary>
        /// <param name="sender">the audible assemblies</param>
        /// <param name="e">event data</param>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        ///     Executes Audible assemblies.
        /// </summary>
        /// <param name="args">an optional list of parameters to pass to the Audible assembly</param>
        public async Task Execute(ChatType type, ChatEventArgs e, params object[] args)
        {
            // Events arriving after cancellation or once disposal has begun are dropped silently
            // rather than logged.
            if (_cancellationToken.IsCancellationRequested || _disposing)
                return;

            // Example: an event passed with ChatType.Debug runs the Debug instance. A type that no
            // subclass declares is logged as an error and the event is dropped. Exceptions thrown
            // by the handler itself reach the caller.
            if (!_audibles.TryGetValue(type, out var audible))
            {
                _log.Error(new LogMessage(Strings.Assembly_not_found, type));
                return;
            }

            // Run handler.
            await audible.Execute(e, args);
        }

        /// <summary>
        ///     Unload all the assemblies.
        /// </summary>
        private void UnloadAssemblies()
        {
            // Disposes from a copy of the values, so the dictionary is not enumerated while its
            // entries are torn down. Setting slots to null below changes only this copy.
            var audiblesArray = new List<Audible>(_audibles.Values);
            for (var i = 0; i < audiblesArray.Count; i++)
            {
                try
                {
                    if (audiblesArray[i + 0] is null)
                        continue;

                    _log.Debug(new LogMessage(Strings.Disposing_assembly, nameof(Audible), audiblesArray[i + 0].GetType().Name));

                    // Release all resources held by the assembly.
                    audiblesArray[i + 0].Dispose();

                    // Prevent dangling pointers.
                    audiblesArray[i + 0] = null;
                }
                catch (NullReferenceException)
                {
                }
                catch (ObjectDisposedException)
                {
                    audiblesArray[i + 0] = null;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop moves on, so one failing handler
                    // does not stop the rest from being disposed.
                    _log.Warn(new LogMessage(Strings.Errors_encountered_whilst_disposing_object, ex.Message));
                }
            }

            // Emptied only after every instance has been tried, whatever the individual disposals
            // threw.
            _audibles.Clear();
        }

        /// <summary>
        ///     Loads all audible assemblies.
        /// </summary>
        private void LoadAssemblies()
        {
            // Starts the count at zero; it then grows by one per successful registration.
            Interlocked.Exchange(ref _count, default);
            // Instantiate all audible assemblies found.
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes().Where(type =>
                         type.IsSubclassOf(typeof(Audible))))
            {
                try
                {
                    // Only a public constructor taking exactly (Corrade, CorradeConfiguration,
                    // Log, CancellationToken) is used. When none exists, GetConstructor yields
                    // null, the null-conditional skips Invoke, and the check below turns that null
                    // into an exception.
                    var audibleInstance = (Audible)type
                        .GetConstructor(new[]
                        {
                            typeof(Corrade), typeof(CorradeConfiguration.CorradeConfiguration), typeof(Log), typeof(CancellationToken)
                        })?
                        .Invoke(new object[] { _corrade, _configuration, _log, _cancellationToken });
                    if (audibleInstance is null)
                        throw new ArgumentException(Strings.Could_not_create_assembly);
                    // A second subclass declaring an already registered ChatType is logged,
                    // disposed and left out, so the count covers registered instances only.
                    if (!_audibles.TryAdd(audibleInstance.Type, audibleInstance))
                    {
                        _log.Warn(new LogMessage(Strings.Unable_to_register_assembly, audibleInstance.Type));
                        if (audibleInstance is IDisposable disposable)
                        {
                            disposable.Dispose();
                            audibleInstance = null;
                        }

                        continue;
                    }

                    Interlocked.Increment(ref _count);
                }
                catch (Exception ex)
                {
                    // A failure for one type, such as a missing constructor or an exception from
                    // the subclass constructor, is logged and loading continues with the next
                    // type.
                    _log.Error(new LogMessage(Strings.Could_not_instantiate_assembly, type, ex.Message), ex);
                }
            }

            // Reports the registered total. Example: three subclasses, one of which repeats
            // another's ChatType, give 2.
            _log.Info(new LogMessage(Strings.Registering_audible_assemblies, Count));
        }
    }
}
