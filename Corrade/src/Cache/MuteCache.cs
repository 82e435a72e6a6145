/*
 * Keeps an in-memory set of mute entries keyed by UUID and name, mirrors it from the grid and
 * stores it on disk as schema-validated XML. The constructor starts loading the cache file, hooks
 * the store's update event and starts a background loop. While connected, that loop fetches the
 * grid mute list once a second and reconciles the local entries against it. Each store update
 * hands a Save to the scheduled continuation. Load and Save in every instance contend for one
 * static semaphore, and Dispose waits for the initial load before detaching the handler and
 * disposing the store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using CorradeConfiguration;
using Corrade.Helpers.IO;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization.XML;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Cache;

public class MuteCache : IDisposable
{
    /// <summary>
    /// Static, so a single permit is shared by every MuteCache. Load and Save each release it in a
    /// finally block, including on their early returns after the lock was taken.
    /// </summary>
    private static readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly string _cacheFile;
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    private readonly ScheduledContinuation _scheduledContinuation;

    private CorradeConfiguration.CorradeConfiguration _configuration;
    /// <summary>
    /// Kept so Dispose can block until the initial file load has ended before the store is torn
    /// down.
    /// </summary>
    private Task _loadTask;
    private Mutes _mutes;

    public int Count => _mutes.Count;

    /// <summary>
    /// Constructor for the mute cache.
    /// </summary>
    /// <param name="cacheFile">the file that caches the mutes</param>
    /// <param name="corrade">Corrade's instance</param>
    /// <param name="configuration">pointer to the configuration</param>
    /// <param name="log">pointer to the logging instance</param>
    public MuteCache(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, string cacheFile,
        Log log, CancellationToken cancellationToken) : this()
    {
        _corrade = corrade;
        _configuration = configuration;
        _cacheFile = cacheFile;
        _log = log;
        _cancellationToken = cancellationToken;
        // Load runs on its own. RetrieveMutes is async void and is not awaited, so the constructor
        // returns while both carry on in the background.
        _loadTask = Load(cancellationToken);
        _mutes.MuteStoreUpdated += Mutes_MuteStoreUpdated;
        RetrieveMutes(_cancellationToken);
    }

    /// <summary>
    /// Chained from the public constructor so the store and the continuation exist before the
    /// constructor body hooks the event.
    /// </summary>
    private MuteCache()
    {
        _mutes = new Mutes();
        _scheduledContinuation = new ScheduledContinuation();
    }

    /// <summary>
    /// Dispose of mute cache resources.
    /// </summary>
    public void Dispose()
    {
        if (_loadTask is not null)
        {
            // Blocks until the initial load finishes, so Load cannot add to _mutes after it is set
            // to null below.
            _loadTask.Wait(_cancellationToken);
            _loadTask.Dispose();
            _loadTask = null;
        }

        if (_mutes is not null)
        {
            // Detached before disposal so later store events no longer schedule saves.
            _mutes.MuteStoreUpdated -= Mutes_MuteStoreUpdated;
            _mutes.Dispose();
            _mutes = null;
        }
    }

    /// <summary>
    /// Mute cache update event handler.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Mutes_MuteStoreUpdated(object sender, EventArgs e)
    {
        // Each store change requests a save with a delay argument of 1000. Save catches and logs
        // its own failures, so nothing escapes the async void lambda from there.
        _scheduledContinuation.Schedule(1000, async void () => { await Save(_cancellationToken); });
    }

    public IEnumerable<MuteEntry> GetAll()
    {
        return _mutes.Mute.Select(mute => (MuteEntry)mute);
    }

    public IEnumerable<MuteEntry> Get(string name)
    {
        return _mutes.Mute.Where(mute => mute.Name == name).Select(mute => (MuteEntry)mute);
    }

    public MuteEntry Get(UUID muteUUID)
    {
        // Looks up by UUID only; names are not consulted.
        return (MuteEntry)(_mutes.TryGetValue(muteUUID, out Mute mute) ? mute : null);
    }

    public bool Remove(UUID muteUUID)
    {
        // An absent UUID counts as success, so Remove reports false only when TryRemove fails for
        // an entry that was just found.
        if (!_mutes.TryGetValue(muteUUID, out Mute _))
            return true;
        return _mutes.TryRemove(muteUUID, out Mute _);
    }

    public bool Add(MuteEntry muteEntry)
    {
        // An entry whose ID is already stored returns true without being replaced, so a new name
        // for a known UUID is not applied here.
        if (_mutes.Contains(muteEntry.ID))
            return true;
        if (!_mutes.Add((Mute)muteEntry))
            return false;
        return true;
    }

    public bool Add(IEnumerable<MuteEntry> mutes)
    {
        // Only IDs already in the store are filtered out. Two entries with the same ID inside the
        // input both reach the bulk add.
        var filteredMutes = new List<MuteEntry>();
        foreach (MuteEntry mute in mutes)
        {
            if (_mutes.Contains(mute.ID))
                continue;
            filteredMutes.Add(mute);
        }

        return _mutes.Add(filteredMutes);
    }

    private async void RetrieveMutes(CancellationToken cancellationToken)
    {
        try
        {
            do
            {
                // The delay comes first, so cancellation while waiting throws
                // OperationCanceledException and ends the loop through the first catch.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                if (_corrade.Network is null || !_corrade.Network.Connected || _corrade.Network.CurrentSim is null)
                    continue;
                var fetchedMutes = new List<MuteEntry>();
                // stale ends up holding every UUID the grid reported, and any local entry outside
                // it is removed below.
                var stale = new HashSet<UUID>();
                await foreach (var mute in GetMutes(_corrade, Constants.Corrade.servicesTimeout, cancellationToken))
                {
                    fetchedMutes.Add(mute);
                    stale.Add(mute.ID);
                }

                // For local {A, B} and grid {B, C}, A is removed, B is left as it is and C is
                // added. If the fetched list is empty, every local entry is removed.
                List<MuteEntry> currentMutes = GetAll().ToList();
                foreach (MuteEntry mute in currentMutes.Where(mute => !stale.Contains(mute.ID)))
                    Remove(mute.ID);
                var existing = new HashSet<UUID>(currentMutes.Select(mute => mute.ID));
                // Membership is by UUID only, so a fetched entry with a known ID but a changed
                // name is not updated.
                foreach (MuteEntry mute in fetchedMutes.Where(mute => !existing.Contains(mute.ID)))
                    Add(mute);
            } while (!cancellationToken.IsCancellationRequested);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is logged once, and the loop is not restarted.
            _log.Error(new LogMessage(Strings.Mutes_cache_thread_failure, ex.Message), ex);
        }
    }

    /// <summary>
    /// Retrieves the mutelist from the grid.
    /// </summary>
    /// <param name="client">pointer to an instance of OpenMetaverse.GridClient.</param>
    /// <param name="millisecondsTimeout">the maximum amount of time in milliseconds to wait for the mute list</param>
    /// <param name="cancellationToken"></param>
    /// <returns>a list filled with MuteEntry items</returns>
    private static async IAsyncEnumerable<MuteEntry> GetMutes(GridClient client, int millisecondsTimeout,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Completes when MuteListUpdated fires or when the delay ends, whichever comes first. The
        // continuation runs whether the delay finishes or is cancelled, so cancellation also
        // releases the wait.
        var taskCompletionSource = new TaskCompletionSource<bool>();
        void MuteListUpdatedEh(object sender, EventArgs args) => taskCompletionSource.TrySetResult(true);
        _ = Task.Delay(millisecondsTimeout, cancellationToken).ContinueWith(_ => taskCompletionSource.TrySetResult(false),
            CancellationToken.None);
        // The handler is attached before RequestMuteList so that a reply arriving at once is not
        // missed.
        client.Self.MuteListUpdated += MuteListUpdatedEh;
        client.Self.RequestMuteList();
        MuteEntry mute = null;
        // The boolean result is not inspected: after a timeout, whatever client.Self.MuteList
        // holds at that moment is still yielded.
        await taskCompletionSource.Task;
        client.Self.MuteListUpdated -= MuteListUpdatedEh;
        foreach ((_, MuteEntry value) in client.Self.MuteList)
        {
            mute = value;
            yield return mute;
        }
    }

    /// <summary>
    /// Loads the cache from disk if it exists
    /// </summary>
    /// <param name="cancellationToken"></param>
    private async Task Load(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation before the lock is taken returns without releasing, since no permit was
            // acquired.
            await _fileLock.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // Validates against the mutes schema in the urn:corrade-mutes-schema namespace while
            // reading the cache file.
            switch (await Serializer.Deserialize<Mutes>(Mutes.XmlSerializer, "urn:corrade-mutes-schema",
                        global::Corrade.Constants.Files.MutesSchema, _cacheFile))
            {
                case SerializationSuccess<Mutes> serializationSuccess:
                    // Warnings are logged and loading continues; any Error-severity result
                    // discards the whole file.
                    if (serializationSuccess.ValidationEventArgs is not null)
                    {
                        foreach (var args in serializationSuccess.ValidationEventArgs)
                        {
                            switch (args.Severity)
                            {
                                case System.Xml.Schema.XmlSeverityType.Error:
                                    _log.Error(new LogMessage(Strings.Error_validating_XML, args.Message),
                                        args.Exception);
                                    break;
                                case System.Xml.Schema.XmlSeverityType.Warning:
                                    _log.Warn(new LogMessage(Strings.Error_validating_XML, args.Message),
                                        args.Exception);
                                    break;
                            }
                        }

                        // If any validation errors, then return.
                        if (serializationSuccess.ValidationEventArgs.Any(args =>
                                args.Severity == System.Xml.Schema.XmlSeverityType.Error))
                            return;
                    }

                    // Loaded entries are merged into the existing store, not swapped in for it.
                    _mutes.Add(serializationSuccess.Data);
                    return;
                case SerializationFailure<Mutes> serializationFailure:
                    _log.Warn(new LogMessage(Strings.Unable_to_load_cache, _cacheFile, serializationFailure.Exception.Message));
                    return;
            }
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
        {
            // A missing file or directory is logged only at Info level, and the store stays as it
            // was.
            _log.Info(new LogMessage(Strings.Cache_file_does_not_exist, _cacheFile));
        }
        catch (Exception ex)
        {
            _log.Warn(new LogMessage(Strings.Unable_to_load_cache, _cacheFile, ex.Message));
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Saves the cache to disk asynchronously
    /// </summary>
    private async Task Save(CancellationToken cancellationToken)
    {
        try
        {
            // As in Load, a cancelled wait returns before the try, so the finally never releases a
            // permit it did not take.
            await _fileLock.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // An empty store returns early, so removing every mute leaves the previous file on disk
        // unchanged.
        try
        {
            // If there are no mutes, do nothing.
            if (_mutes.Count is 0)
                return;

            // Create the path to the cache file.
            if (!Files.CreatePathTo(_cacheFile, out Exception exception))
            {
                // A path failure is logged as an error and rethrown into the outer catch, which
                // logs it again as a warning. Save itself does not throw it to the caller.
                _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _cacheFile, exception.Message),
                    exception);
                throw exception;
            }

            switch (await Serializer.Serialize(_mutes, Mutes.XmlSerializer, _cacheFile, cancellationToken))
            {
                case SerializationSuccess<Mutes>:
                    _log.Info(new LogMessage(Strings.Cache_saved, _cacheFile));
                    return;
                case SerializationFailure<Mutes> serializationFailure:
                    _log.Warn(new LogMessage(Strings.Unable_to_save_cache, _cacheFile,
                        serializationFailure.Exception.Message));
                    return;
            }
        }
        catch (Exception ex)
        {
            _log.Warn(new LogMessage(Strings.Unable_to_save_cache, _cacheFile, ex.Message));
        }
        finally
        {
            _fileLock.Release();
        }
    }
}
