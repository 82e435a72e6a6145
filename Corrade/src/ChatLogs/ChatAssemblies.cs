using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Properties = Corrade.Properties;

namespace Corrade.ChatLogs;

/// <summary>
/// Holds one Chat instance per concrete subclass, keyed by its type, and enumerates over the stored
/// values.
/// </summary>
public class ChatAssemblies : IEnumerable<Chat>, IEnumerator<Chat>, IDisposable
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    /// <summary>
    /// Keyed by the concrete Chat subclass type, so at most one store exists per type.
    /// </summary>
    private readonly ConcurrentDictionary<System.Type, Chat> _chats = new();
    private int _count;
    private bool _disposing;

    public ChatAssemblies(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        LoadAssemblies();
    }

    public int Count => _count;

    /// <summary>
    /// Made on first use and shared by MoveNext and Current; Reset discards it.
    /// </summary>
    private IEnumerator<Chat> Enumerator =>
        _enumerator ?? (_enumerator = _chats.Values.GetEnumerator());

    private IEnumerator<Chat> _enumerator;

    public void Dispose()
    {
        // The guard makes a second Dispose a no-op; the flag also makes Append, Search and Get
        // return early.
        if (_disposing)
            return;
        _disposing = true;
        _configuration.PropertyChanged -= Configuration_PropertyChanged;
        UnloadAssemblies();
    }

    public IEnumerator<Chat> GetEnumerator()
    {
        return _chats.Values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public Chat Current => Enumerator.Current;

    object IEnumerator.Current => Enumerator.Current;

    public bool MoveNext()
    {
        return Enumerator.MoveNext();
    }

    public void Reset()
    {
        _enumerator = null;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    /// <summary>
    /// Does nothing when message logging is off, after cancellation, or during disposal; an
    /// unregistered T is logged as an error.
    /// </summary>
    public async Task Append<T>(
        params object[] args)
    {
        if (!_configuration.MessageLogging)
            return;
        if (_cancellationToken.IsCancellationRequested || _disposing)
            return;
        if (!_chats.TryGetValue(typeof(T), out var chat))
        {
            _log.Error(new LogMessage(new object[] { Properties.Strings.Assembly_not_found, typeof(T) }), null);
            return;
        }

        await chat.Append(args);
    }

    /// <summary>
    /// Returns null rather than an empty sequence when logging is off, cancelled, disposing, or T
    /// is not registered, so callers must check for null.
    /// </summary>
    public async Task<IEnumerable<string>> Search<T>(
        CorradeConfiguration.Group group,
        Regex regex,
        params object[] args)
    {
        if (!_configuration.MessageLogging)
            return null;
        if (_cancellationToken.IsCancellationRequested || _disposing)
            return null;
        if (!_chats.TryGetValue(typeof(T), out var chat))
        {
            _log.Error(new LogMessage(new object[] { Properties.Strings.Assembly_not_found, typeof(T) }), null);
            return null;
        }

        return await chat.Search(group, regex, args);
    }

    public async Task<IEnumerable<string>> Get<T>(
        CorradeConfiguration.Group group,
        params object[] args)
    {
        if (!_configuration.MessageLogging)
            return null;
        if (_cancellationToken.IsCancellationRequested || _disposing)
            return null;
        if (!_chats.TryGetValue(typeof(T), out var chat))
        {
            _log.Error(new LogMessage(new object[] { Properties.Strings.Assembly_not_found, typeof(T) }), null);
            return null;
        }

        return await chat.Get(group, args);
    }

    private void UnloadAssemblies()
    {
        // Works on a copy of the values so disposing the stores cannot disturb the dictionary
        // while the loop runs.
        var chats = new List<Chat>(_chats.Values);
        for (var i = 0; i < chats.Count; i++)
        {
            try
            {
                if (chats[i] == null) continue;
                chats[i].Dispose();
                chats[i] = null;
            }
            catch (NullReferenceException)
            {
                /* We are done here. */
            }
            catch (ObjectDisposedException)
            {
                chats[i] = null;
                /* We are done here. */
            }
            catch (Exception e)
            {
                _log.Error(new LogMessage(new object[]
                {
                    Properties.Strings.Errors_encountered_whilst_disposing_object,
                    e.Message
                }), e);
            }
        }

        _chats.Clear();
    }

    private void LoadAssemblies()
    {
        // The count is reset first so it reflects only the stores registered in this pass.
        Interlocked.Exchange(ref _count, 0);
        // Only the executing assembly is scanned; abstract subclasses have no callable constructor
        // and end up in the catch below as failures.
        foreach (var chatType in Assembly.GetExecutingAssembly().GetTypes()
                     .Where(type => type.IsSubclassOf(typeof(Chat))))
        {
            try
            {
                // A subclass must expose a constructor taking exactly (Corrade, configuration,
                // Log, CancellationToken); otherwise the result is null and it is reported as not
                // creatable.
                var chat = chatType.GetConstructor(new[] { typeof(Corrade), typeof(CorradeConfiguration.CorradeConfiguration), typeof(Log), typeof(CancellationToken) })
                    ?.Invoke(new object[]
                    {
                        _corrade,
                        _configuration,
                        _log,
                        _cancellationToken
                    }) as Chat;
                if (chat is null)
                    throw new ArgumentException(Properties.Strings.Could_not_create_assembly);
                // A type that is already registered is logged, and the new instance is disposed so
                // it is not leaked.
                if (!_chats.TryAdd(chatType, chat))
                {
                    _log.Warn(new LogMessage(new object[] { Properties.Strings.Unable_to_register_assembly, chatType }));
                    if (chat != null)
                    {
                        chat.Dispose();
                        chat = null;
                    }

                    continue;
                }

                // The count rises only for stores that were actually added, so it equals the
                // number of registered types.
                Interlocked.Increment(ref _count);
            }
            catch (Exception e)
            {
                _log.Error(new LogMessage(new object[]
                {
                    Properties.Strings.Could_not_instantiate_assembly, chatType,
                    e.Message
                }), e);
            }
        }

        _log.Info(new LogMessage(new object[] { Properties.Strings.Registering_chat_logs, Count }));
    }
}
