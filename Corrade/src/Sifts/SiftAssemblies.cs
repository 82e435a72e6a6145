/*
 * Finds every type in the executing assembly that subclasses Sift and builds each one through a
 * constructor taking Corrade, the configuration, the log and the cancellation token. Each instance
 * is registered under its Name in a concurrent dictionary. Callers run a registered sift by name
 * through Execute, which streams its string results asynchronously. The class can be enumerated in
 * two ways: GetEnumerator returns a fresh cursor each time, while MoveNext, Current and Reset
 * share one lazily created cursor. Dispose stops listening for configuration changes and disposes
 * every registered sift.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using CorradeConfiguration;

namespace Corrade.Sifts
{
    public class SiftAssemblies : IEnumerable<Sift>, IEnumerator<Sift>, IDisposable
    {
        /// <summary>
        /// Keyed by each sift's Name; while loading, a second sift with an existing name is
        /// rejected, logged and disposed.
        /// </summary>
        private readonly ConcurrentDictionary<string, Sift> _sifts =
            new ConcurrentDictionary<string, Sift>();

        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Replaced by the sender of each PropertyChanged event, so a later LoadAssemblies passes
        /// the newest configuration to the sift constructors.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Number of sifts registered by the latest load, changed only through Interlocked calls.
        /// </summary>
        private int _count;
        /// <summary>
        /// Set by the first Dispose so later calls return at once; Execute also checks it and
        /// yields nothing.
        /// </summary>
        private bool _disposing;

        /// <summary>
        ///     Get the number of loaded assemblies.
        /// </summary>
        public int Count => _count;

        /// <summary>
        ///     Get the enumerator.
        /// </summary>
        private IEnumerator<Sift> Enumerator => _enumerator ?? (_enumerator = _sifts.Values.GetEnumerator());

        /// <summary>
        /// Shared cursor behind MoveNext and Current; Reset only drops it, so the next access
        /// starts a new enumeration over the dictionary values.
        /// </summary>
        private IEnumerator<Sift> _enumerator;

        public SiftAssemblies(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            LoadAssemblies();
        }

        public void Dispose()
        {
            if (_disposing) return;
            _disposing = true;
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
            UnloadAssemblies();
        }

        public IEnumerator<Sift> GetEnumerator()
        {
            // Each call returns a new enumerator that does not depend on the shared cursor used by
            // MoveNext.
            return _sifts.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Sift Current
        {
            get { return Enumerator.Current; }
        }

        object IEnumerator.Current
        {
            get { return Enumerator.Current; }
        }

        /// <summary>
        ///     Moves the enumerator forward.
        /// </summary>
        public bool MoveNext()
        {
            return Enumerator.MoveNext();
        }

        /// <summary>
        ///     Resets the enumerator.
        /// </summary>
        public void Reset()
        {
            _enumerator = null;
        }

        /// <summary>
        ///     Updates the configuration if changed.
        /// </summary>
        /// <param name="sender">the configuration</param>
        /// <param name="e">properties that were changed</param>
        private void Configuration_PropertyChanged(
            object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        ///     Load the assemblies.
        /// </summary>
        public void LoadAssemblies()
        {
            // The count restarts at zero, but _sifts is not cleared here. On a repeated load, new
            // instances whose names are already present fail TryAdd, are disposed and are not
            // counted.
            Interlocked.Exchange(ref _count, 0);
            foreach (var type in System.Reflection.Assembly.GetExecutingAssembly()
                .GetTypes().Where(type => type.IsSubclassOf(typeof(Sift))))
            {
                try
                {
                    // GetConstructor returns null for a type without this exact signature, so
                    // Invoke is skipped. The null check below then throws, and the catch logs it
                    // as an instantiation failure.
                    var implementationClass = (Sift)type.GetConstructor(new[]
                    {
                        typeof(Corrade), typeof(CorradeConfiguration.CorradeConfiguration), typeof(Log),
                        typeof(CancellationToken)
                    })?.Invoke(new object[] { _corrade, _configuration, _log, _cancellationToken });
                    if (implementationClass == null) throw new ArgumentException(Properties.Strings.Could_not_create_assembly);
                    if (!_sifts.TryAdd(implementationClass.Name, implementationClass))
                    {
                        _log.Warn(new LogMessage(Properties.Strings.Unable_to_register_assembly,
                            implementationClass.Name));
                        implementationClass.Dispose();
                        continue;
                    }

                    // Reached only after TryAdd succeeds, so Count reflects sifts registered by
                    // this load.
                    Interlocked.Increment(ref _count);
                }
                catch (Exception e)
                {
                    _log.Error(new LogMessage(Properties.Strings.Could_not_instantiate_assembly, type, e.Message), e);
                }
            }

            _log.Info(new LogMessage(Properties.Strings.Registering_sifts, Count));
        }

        public async IAsyncEnumerable<string> Execute(string name, IEnumerable<string> data, string param)
        {
            // Returns an empty sequence once cancellation is requested or disposal has begun.
            if (_cancellationToken.IsCancellationRequested || _disposing) yield break;
            if (!_sifts.TryGetValue(name, out var sift))
            {
                _log.Error(new LogMessage(Properties.Strings.Assembly_not_found, name));
                yield break;
            }

            // WithCancellation passes the shared token to the sift's asynchronous enumerator while
            // each result is relayed unchanged.
            await foreach (var result in sift.Execute(data, param).WithCancellation(_cancellationToken))
                yield return result;
        }

        /// <summary>
        ///     Unloads the assemblies.
        /// </summary>
        private void UnloadAssemblies()
        {
            // Works over a snapshot of the values, so the sifts are disposed from a fixed list and
            // the dictionary is cleared only once the loop ends.
            var cachedSifts = new List<Sift>(_sifts.Values);
            for (var i = 0; i < cachedSifts.Count; ++i)
                try
                {
                    if (cachedSifts[i] == null) continue;
                    _log.Debug(new LogMessage(Properties.Strings.Disposing_assembly, nameof(Sift),
                        cachedSifts[i].GetType().Name));
                    cachedSifts[i].Dispose();
                    cachedSifts[i] = null;
                }
                catch (NullReferenceException)
                {
                }
                catch (ObjectDisposedException)
                {
                    // A sift that was already disposed is treated as finished; other exceptions
                    // are logged, and the loop moves on to the next sift.
                    cachedSifts[i] = null;
                }
                catch (Exception ex)
                {
                    _log.Error(new LogMessage(Properties.Strings.Errors_encountered_whilst_disposing_object, ex.Message),
                        ex);
                }

            // After this, every name lookup in Execute fails, although Execute already exits early
            // because _disposing is set.
            _sifts.Clear();
        }
    }
}
