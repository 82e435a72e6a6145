/*
 * Finds the types in the running assembly that derive from Behaviour, builds each through its
 * (Corrade, configuration, log, token) constructor and registers it under its Name, all while this
 * object is constructed. Manifest forwards a message, rule and sender to the behaviour registered
 * under a given name. Dispose unsubscribes from configuration changes, then disposes and clears
 * the registered behaviours. Enumeration works two ways: GetEnumerator returns a fresh enumerator
 * on each call, while MoveNext, Current and Reset step through one shared enumerator held in a
 * field.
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
using CorradeConfiguration;
using OpenMetaverse;
using Log = Corrade.Logging.Log;
using Strings = Corrade.Properties.Strings;
using Corrade.Structures;

namespace Corrade.RLV;

public class BehaviourAssemblies : IEnumerable<Behaviour>, IEnumerator<Behaviour>, IEnumerator, IDisposable
{
    /// <summary>
    /// Keyed by each behaviour's Name; when two types report the same name, the first one
    /// registered is kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, Behaviour> _behaviours = new();

    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    /// <summary>
    /// Counts successful registrations only and is changed through Interlocked.
    /// </summary>
    private int _count;
    /// <summary>
    /// Set once by Dispose; it also makes Manifest return without acting.
    /// </summary>
    private bool _disposing;

    public BehaviourAssemblies(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        // Loading runs inside the constructor, so every behaviour already exists once construction
        // returns.
        LoadAssemblies();
    }

    public int Count
    {
        get { return _count; }
    }

    /// <summary>
    /// Made on first use and shared by MoveNext and Current; Reset discards it.
    /// </summary>
    private IEnumerator<Behaviour> Enumerator
    {
        get { return _enumerator ?? (_enumerator = _behaviours.Values.GetEnumerator()); }
    }

    private IEnumerator<Behaviour> _enumerator;

    public void Dispose()
    {
        if (_disposing) return;
        _disposing = true;
        _configuration.PropertyChanged -= Configuration_PropertyChanged;
        UnloadAssemblies();
    }

    public IEnumerator<Behaviour> GetEnumerator()
    {
        return _behaviours.Values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public Behaviour Current
    {
        get { return Enumerator.Current; }
    }

    object IEnumerator.Current
    {
        get { return Enumerator.Current; }
    }

    public bool MoveNext()
    {
        return Enumerator.MoveNext();
    }

    public void Reset()
    {
        // The next MoveNext or Current builds a new enumerator over the behaviours as they are at
        // that moment.
        _enumerator = null;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    public async Task Manifest(string name, string message, RLVRule rule, UUID senderID)
    {
        // A cancelled token or a disposed instance turns the call into a silent no-op.
        if (_cancellationToken.IsCancellationRequested || _disposing) return;
        // An unknown name is logged as an error and the call returns without throwing.
        if (!_behaviours.TryGetValue(name, out var behaviour))
        {
            _log.Error(new LogMessage(Strings.Assembly_not_found, name));
            return;
        }

        await behaviour.Manifest(message, rule, senderID);
    }

    private void UnloadAssemblies()
    {
        // Disposes a copied list rather than the live dictionary, and catches each behaviour's
        // failure so that one bad Dispose does not stop the rest; unexpected exceptions are
        // logged.
        var assemblies = new List<Behaviour>(_behaviours.Values);
        for (var i = 0; i < assemblies.Count; ++i)
            try
            {
                assemblies[i]?.Dispose();
                assemblies[i] = null;
            }
            catch (NullReferenceException)
            {
            }
            catch (ObjectDisposedException)
            {
                assemblies[i] = null;
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Errors_encountered_whilst_disposing_object, ex.Message), ex);
            }

        _behaviours.Clear();
    }

    private void LoadAssemblies()
    {
        // The count restarts at zero before any type is examined.
        Interlocked.Exchange(ref _count, 0);
        IEnumerable<Type> types =
            Assembly.GetExecutingAssembly().GetTypes().Where(type => type.IsSubclassOf(typeof(Behaviour)));
        foreach (var type in types)
            try
            {
                // GetConstructor returns null for a type without this exact signature, so callable
                // becomes null and the throw below sends it to the catch; an abstract subclass
                // fails in Invoke and is caught the same way.
                var callable =
                    (Behaviour)type.GetConstructor(
                            new[]
                            {
                                typeof(Corrade), typeof(CorradeConfiguration.CorradeConfiguration), typeof(Log),
                                typeof(CancellationToken)
                            })?
                        .Invoke([_corrade, _configuration, _log, _cancellationToken]);
                if (callable == null)
                    throw new ArgumentException(Strings.Could_not_create_assembly);
                // On a duplicate name the new instance is disposed and not counted; for example,
                // two types both named "x" leave one entry and a count of 1.
                if (!_behaviours.TryAdd(callable.Name, callable))
                {
                    _log.Warn(new LogMessage(Strings.Unable_to_register_behaviour, callable.Name));
                    callable?.Dispose();
                    continue;
                }

                Interlocked.Increment(ref _count);
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Could_not_instantiate_assembly, type, ex.Message), ex);
            }

        // Reports how many behaviours were actually registered, not how many types were found.
        _log.Info(new LogMessage(Strings.Registering_RLV_behaviours, Count));
    }
}
