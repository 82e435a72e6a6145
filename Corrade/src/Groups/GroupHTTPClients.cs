/*
 * Keeps one HTTP client per configured group, keyed by group name without regard to case. The full
 * constructor builds clients for every configured group and subscribes to the configuration's
 * group change event. On each change all clients are disposed and the set is rebuilt from the new
 * configuration. Callers look clients up by name, add them, or enumerate the pairs, either through
 * fresh enumerators or through the instance's own cached one. Dispose unsubscribes and disposes
 * all clients.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;
using Corrade.Clients.HTTP;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Properties;
using Strings = Corrade.Properties.Strings;

namespace Corrade.Groups;

public class GroupHTTPClients : IEnumerable<GroupHTTPClient>, IEnumerator<GroupHTTPClient>, IDisposable
{
    private readonly ConcurrentDictionary<string, GroupHTTPClient> _clients;
    private readonly CorradeConfiguration.CorradeConfiguration _configuration;
    private readonly Log _log;
    private Corrade _corrade;
    private bool _disposing;

    public GroupHTTPClients()
    {
        _clients = new ConcurrentDictionary<string, GroupHTTPClient>(StringComparer.OrdinalIgnoreCase);
    }

    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// Created lazily on first use of MoveNext or Current and reused until Reset drops it. It is
    /// separate from the enumerators GetEnumerator returns.
    /// </summary>
    private IEnumerator<GroupHTTPClient> Enumerator => _enumerator ?? (_enumerator = _clients.Values.GetEnumerator());

    private IEnumerator<GroupHTTPClient> _enumerator;

    /// <summary>
    /// Throws if no client is held for the name, unlike TryGetClient.
    /// </summary>
    public HttpClient this[string groupName] => _clients[groupName].Client;

    public void Dispose()
    {
        // Calls after the first do nothing.
        if (_disposing) return;
        _disposing = true;
        _configuration.Groups.PropertyChanged -= Groups_PropertyChanged;
        UnloadClients();
    }

    public IEnumerator<GroupHTTPClient> GetEnumerator()
    {
        return _clients.Values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public GroupHTTPClient Current => Enumerator.Current;

    object IEnumerator.Current => Enumerator.Current;

    public bool MoveNext()
    {
        return Enumerator.MoveNext();
    }

    public void Reset()
    {
        _enumerator = null;
    }

    private void Groups_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration.Groups = (CorradeConfiguration.Groups)sender;
        // Unloading empties the dictionary first, so LoadClients then creates a new client for
        // every configured group.
        UnloadClients();
        LoadClients();
    }

    public GroupHTTPClients(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Log log, CancellationToken cancellationToken) : this()
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        CancellationToken = cancellationToken;
        LoadClients();
        _configuration.Groups.PropertyChanged += Groups_PropertyChanged;
    }

    public bool Contains(string groupName)
    {
        return _clients.ContainsKey(groupName);
    }

    public bool TryGetClient(string groupName, out HttpClient httpClient)
    {
        var result = _clients.TryGetValue(groupName, out var group);
        // When the name is absent, the out client is null and false is returned.
        httpClient = group?.Client;
        return result;
    }

    /// <summary>
    /// Returns false and keeps the existing entry if a client for that name is already held.
    /// </summary>
    public bool TryAdd(Group group)
    {
        return _clients.TryAdd(group.Name, new GroupHTTPClient
        {
            Client = new HttpClient(Constants.Corrade.CorradeUserAgent, group.CookieContainer, 60000,
                _configuration, _log, CancellationToken),
            GroupName = group.Name
        });
    }

    public void Clear()
    {
        // Disposes each client without logging any error, then empties the dictionary.
        foreach (var (_, value) in _clients)
            try
            {
                value.Client?.Dispose();
                value.Client = null;
            }
            catch
            {
                // ignored
            }

        _clients.Clear();
    }

    private void UnloadClients()
    {
        foreach (var (key, value) in _clients)
        {
            // Dispose failures are logged, except null and already-disposed cases, which are
            // ignored. The dictionary is cleared whatever happens.
            if (value is null) continue;
            try
            {
                _log.Debug(new LogMessage(Strings.Disposing_Group_HTTP_clients, key));
                value.Client.Dispose();
                value.Client = null;
            }
            catch (NullReferenceException)
            {
                // ignored
            }
            catch (ObjectDisposedException)
            {
                // ignored
            }
            catch (Exception e)
            {
                _log.Error(new LogMessage(Strings.Errors_encountered_whilst_disposing_object, e.Message), e);
            }
        }

        _clients.Clear();
    }

    private void LoadClients()
    {
        // First removes and disposes clients whose group is no longer configured. Then it adds
        // clients for configured groups not yet present, and existing entries are kept.
        foreach (var item in _clients.Values)
            if (!_configuration.Groups.Contains(item.GroupName) &&
                _clients.TryRemove(item.GroupName, out var group))
                group?.Client?.Dispose();

        foreach (var item in _configuration.Groups.Group)
            if (!_clients.ContainsKey(item.Name))
                TryAdd(item);
    }
}
