/*
 * Registry and dispatcher for every Dialog subclass in the running assembly, keyed by the
 * InstantMessageDialog each reports. The constructor subscribes to configuration changes and loads
 * the handlers at once, so the registry is full before any Execute call. Execute looks up the
 * handler for a dialog kind and awaits it; Dispose unsubscribes and disposes every handler.
 * Enumeration is offered both as a fresh enumerator per GetEnumerator call and as one shared
 * cursor behind Current, MoveNext and Reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Dialogs
{
    /// <summary>
    /// A class to deal with Corrade's dialog dispatcher.
    /// </summary>
    public class DialogAssemblies : IEnumerable<Dialog>, IEnumerator<Dialog>, System.Collections.IEnumerator, IDisposable
    {
        /// <summary>
        /// At most one handler per dialog kind; TryAdd below keeps the first registration and
        /// rejects later ones.
        /// </summary>
        private readonly ConcurrentDictionary<InstantMessageDialog, Dialog> _dialogs =
            new ConcurrentDictionary<InstantMessageDialog, Dialog>();

        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;

        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Counts only successful registrations; changed through Interlocked and read through
        /// Count.
        /// </summary>
        private int _count;
        private bool _disposing;

        public int Count => _count;

        /// <summary>
        /// Made on first use over a snapshot of the values; Reset discards it.
        /// </summary>
        private IEnumerator<Dialog> Enumerator => _enumerator ?? (_enumerator = _dialogs.Values.GetEnumerator());

        private IEnumerator<Dialog> _enumerator;

        public DialogAssemblies(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribe for configuration change.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            // Load assemblies.
            LoadAssemblies();
        }

        public void Dispose()
        {
            // A second Dispose returns here, so handlers are not disposed twice and the handler is
            // not removed twice.
            if (_disposing) return;

            _disposing = true;

            _configuration.PropertyChanged -= Configuration_PropertyChanged;
            UnloadAssemblies();
        }

        /// <summary>
        /// Each call gets its own enumerator, independent of the shared one used by Current and
        /// MoveNext.
        /// </summary>
        public IEnumerator<Dialog> GetEnumerator()
        {
            return _dialogs.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Current and MoveNext share one enumerator.
        /// </summary>
        public Dialog Current => Enumerator.Current;

        object System.Collections.IEnumerator.Current => Enumerator.Current;

        public bool MoveNext()
        {
            return Enumerator.MoveNext();
        }

        public void Reset()
        {
            // Dropping the cached enumerator makes the next Current or MoveNext build a new one
            // over the values present then.
            _enumerator = null;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Executes dialogs registered in the notification handler.
        /// </summary>
        public async Task Execute(InstantMessageDialog type, InstantMessageEventArgs e, params object[] args)
        {
            // Once cancellation is requested or disposal has begun, dispatch silently does
            // nothing.
            if (_cancellationToken.IsCancellationRequested || _disposing)
            {
                return;
            }

            Dialog dialog;

            // A dialog kind with no registered handler is logged as an error and skipped instead
            // of throwing.
            if (!_dialogs.TryGetValue(type, out dialog))
            {
                _log.Error(
                    new LogMessage(Strings.Assembly_not_found, type));
                return;
            }

            await dialog.Execute(e, args);
        }

        /// <summary>
        /// Determine the registration status of a dialog.
        /// </summary>
        /// <param name="dialog"></param>
        /// <returns></returns>
        public bool Has(InstantMessageDialog dialog)
        {
            return _dialogs.ContainsKey(dialog);
        }

        private void LoadAssemblies()
        {
            // Registration starts from zero, so Count reflects only this load.
            Interlocked.Exchange(ref _count, 0);

            // IsSubclassOf excludes Dialog itself, leaving only derived types.
            var types = System.Reflection.Assembly.GetExecutingAssembly()
                .GetTypes().Where(type => type.IsSubclassOf(typeof(Dialog)));
            Enumerable.ToList(types).ForEach(type =>
            {
                // Any failure for one type is caught below and logged, so the remaining types
                // still load.
                try
                {
                    // Create dialog object.
                    var dialog =
                        (Dialog)type.GetConstructor(
                                new[] { typeof(Corrade), typeof(CorradeConfiguration.CorradeConfiguration), typeof(Log), typeof(CancellationToken) })
                            ?.Invoke(new object[] { _corrade, _configuration, _log, _cancellationToken });

                    // Check if could not be created.
                    if (dialog == null)
                    {
                        // A type without a public constructor of exactly those four parameter
                        // types yields null through the null-conditional call and ends up here.
                        throw new ArgumentException(Strings.Could_not_create_assembly);
                    }

                    // For a duplicate Type the newly built object is disposed so its configuration
                    // subscriptions are removed, and it is not counted.
                    if (!_dialogs.TryAdd(dialog.Type, dialog))
                    {
                        _log.Warn(
                            new LogMessage(Strings.Unable_to_register_assembly, dialog.Type));
                        // Dispose of the object to release the resources.
                        dialog.Dispose();
                        return;
                    }

                    Interlocked.Increment(ref _count);
                }
                catch (Exception e)
                {
                    _log.Error(
                        new LogMessage(Strings.Could_not_instantiate_assembly, type, e.Message), e);
                }
            });

            // Logs the number of handlers that registered, not the number of types found.
            _log.Info(
                new LogMessage(Strings.Registering_dialogs, Count));
        }

        private void UnloadAssemblies()
        {
            // Disposal works on a copied list, so the dictionary is not changed while it is
            // walked.
            var dialogs = new List<Dialog>(_dialogs.Values);
            for (var i = 0; i < dialogs.Count; ++i)
            {
                try
                {
                    if (dialogs[i] is null) continue;
                    _log.Debug(new LogMessage(Strings.Disposing_assembly, "Dialog",
                        dialogs[i].GetType().Name));
                    // Each dispose is wrapped separately, so one failing handler does not stop the
                    // rest from being disposed.
                    dialogs[i].Dispose();
                    dialogs[i] = null;
                }
                catch (NullReferenceException)
                {
                    // This can occur if one of the listeners was a null value.
                }
                catch (ObjectDisposedException)
                {
                    // If the object was already disposed, just remove reference.
                    dialogs[i] = null;
                }
                catch (Exception e)
                {
                    _log.Error(
                            new LogMessage(Strings.Errors_encountered_whilst_disposing_object, e.Message), e);
                }
            }

            // The dictionary is emptied only after every handler has had its Dispose call.
            _dialogs.Clear();
        }
    }
}
