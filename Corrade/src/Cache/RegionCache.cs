/*
 * Keeps a persistent cache of regions, linking each region's name, handle and UUID. Three
 * dictionary indexes give fast lookup in front of a locked set that is written to an XML file. The
 * constructor starts loading the file in the background, and Dispose waits for that load before
 * tearing the set down. Each Add variant updates the indexes and the set, and every set change
 * raises an event that schedules a save. Load and Save share one static semaphore, so only one of
 * them works on a cache file at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Schema;
using System.Xml.Serialization;
using Corrade.Constants;
using Corrade.Helpers;
using Corrade.Helpers.IO;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization.XML;
using OpenMetaverse.Types;
using OpenMetaverse;
using Strings = Corrade.Properties.Strings;


namespace Corrade.Cache
{
    #region LINQ comparators

    /// <summary>
    /// Compares strings by character code with case significant. Hash codes follow the same rule,
    /// so equal strings hash alike.
    /// </summary>
    public class StringOrdinalEqualityComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Equals(x, y, StringComparison.Ordinal);
        }

        public int GetHashCode(string obj)
        {
            return obj.GetHashCode(StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Ordinal comparison ignoring case, e.g. "Foo" and "FOO" compare equal and hash equal.
    /// </summary>
    public class StringOrdinalIgnoreCaseEqualityComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string obj)
        {
            return obj.GetHashCode(StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Equality uses UUID's == operator; hashing uses the UUID's own hash code.
    /// </summary>
    public class UUIDEqualityComparer : IEqualityComparer<UUID>
    {
        public bool Equals(UUID x, UUID y)
        {
            return x == y;
        }

        public int GetHashCode(UUID obj)
        {
            return obj.GetHashCode();
        }
    }

    #endregion

    public class RegionCache : IDisposable
    {
        /// <summary>
        /// Static, so loads and saves from every RegionCache instance run one at a time, even for
        /// different files.
        /// </summary>
        private static readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);
        private readonly string _cacheFile;
        /// <summary>
        /// The indexes point at the same Region objects held in the set. An index keeps the first
        /// region added for a key, and later adds with that key do not replace it.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, Region> _cacheHandle;
        /// <summary>
        /// Built with the default string comparer, so name lookups are case-sensitive, while the
        /// set's Remove methods match names ignoring case.
        /// </summary>
        private readonly ConcurrentDictionary<string, Region> _cacheName;
        private readonly ConcurrentDictionary<UUID, Region> _cacheUUID;
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private readonly ScheduledContinuation _scheduledContinuation;
        /// <summary>
        /// Background load started by the constructor; Dispose waits on it.
        /// </summary>
        private Task _loadTask;
        private Regions _regions;

        /// <summary>
        /// Counts the set, which can differ from the index sizes because the indexes keep entries
        /// the set has replaced.
        /// </summary>
        public int Count => _regions.Count;

        /// <summary>
        /// Chains to the private constructor so the set and indexes exist before Load starts
        /// filling them.
        /// </summary>
        public RegionCache(Corrade corrade, string cacheFile, Log log, CancellationToken cancellationToken) : this()
        {
            _corrade = corrade;
            _cacheFile = cacheFile;
            _log = log;
            _cancellationToken = cancellationToken;

            // Load file asynchronously.
            _loadTask = Load(cancellationToken);

            // Add region store updated event.
            _regions.RegionStoreUpdated += Regions_RegionStoreUpdated;
        }

        private RegionCache()
        {
            _scheduledContinuation = new ScheduledContinuation();
            _regions = new Regions();
            _cacheHandle = new ConcurrentDictionary<ulong, Region>();
            _cacheName = new ConcurrentDictionary<string, Region>();
            _cacheUUID = new ConcurrentDictionary<UUID, Region>();
        }

        /// <summary>
        ///     Dispose of the resources used by this cache.
        /// </summary>
        public void Dispose()
        {
            // Wait for file load to complete.
            if (_loadTask != null)
            {
                // Blocks until the initial load finishes so the store is not disposed while it is
                // being filled, unless the token has already been cancelled.
                try
                {
                    _loadTask.Wait(_cancellationToken);
                    _loadTask.Dispose();
                }
                catch (OperationCanceledException)
                {
                }
                // Cleared so a second Dispose skips the wait.
                _loadTask = null;
            }

            // Remove region store event.
            if (_regions != null)
            {
                // Detached before disposing so later set changes no longer schedule a save.
                _regions.RegionStoreUpdated -= Regions_RegionStoreUpdated;
                _regions.Dispose();
                // Cleared so a repeated Dispose skips this block.
                _regions = null;
            }
        }

        /// <summary>
        ///     Called when the region store was updated.
        /// </summary>
        /// <param name="sender">the region store</param>
        /// <param name="e">event data</param>
        private void Regions_RegionStoreUpdated(object sender, EventArgs e)
        {
            // Every set change, removals included, calls Schedule with the value 1000 and a
            // callback that saves using the cache's token.
            _scheduledContinuation.Schedule(1000, async () => { await Save(_cancellationToken); });
        }

        public (string Name, ulong Handle)? Get(ulong regionHandle)
        {
            // Returns null for an unknown handle; otherwise returns the name and handle of the
            // indexed region.
            return _cacheHandle.TryGetValue(regionHandle, out var region) ? (region.Name, region.Handle) : null;
        }

        public ulong Get(string regionName)
        {
            // Returns 0 when the name is not indexed, so 0 means not found.
            return _cacheName.TryGetValue(regionName, out var region) ? region.Handle : 0;
        }

        public ulong Get(UUID regionUUID)
        {
            // Same as the name lookup but keyed by UUID; 0 means not found.
            return _cacheUUID.TryGetValue(regionUUID, out var region) ? region.Handle : 0;
        }

        /// <summary>
        /// Full three-key add. If the set already contains an equal region, nothing happens.
        /// Otherwise the indexes gain any missing keys, every stored region sharing the name
        /// (ignoring case), the handle or the UUID is removed, and the new one is stored. Example:
        /// once past the Contains check, a stored ("Foo", 1, A) is removed when ("Bar", 1, B) goes
        /// in, because the handles match.
        /// </summary>
        public async Task Add(string regionName, ulong regionHandle, UUID regionUUID)
        {
            var region = new Region(regionName, regionHandle, regionUUID);
            if (_regions.Contains(region))
                return;

            if (!_cacheUUID.ContainsKey(region.Id))
            {
                _cacheUUID.TryAdd(region.Id, region);
            }

            if (!_cacheName.ContainsKey(region.Name))
            {
                _cacheName.TryAdd(region.Name, region);
            }

            if (!_cacheHandle.ContainsKey(region.Handle))
            {
                _cacheHandle.TryAdd(region.Handle, region);
            }

            _regions.Remove(region.Name, region.Handle, region.Id);
            _regions.Add(region);

            try
            {
                // The notification carries the region's UUID and handle as strings. Cancellation,
                // disposal and null-reference failures are swallowed, and the region stays stored.
                await _corrade.NotificationAssemblies.Execute("cache",
                    new CacheItemAddedEventArgs(CacheType.Region, region.Id.ToString(), region.Handle.ToString()));
            }
                // Fail if other task modifies the task queue.
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Add with name and handle but no UUID. If a stored region matches by name (ignoring case)
        /// or by handle and already has a UUID, the call does nothing; e.g. with ("Foo", 1, A)
        /// stored, Add("foo", 2) is ignored. This variant sends no notification.
        /// </summary>
        public void Add(string regionName, ulong regionHandle)
        {
            var region = new Region(regionName, regionHandle);
            // Check and update if the Name is new but the Handle matches or if the handle is new but the Name matches
            // and the UUID is set. 
            if (_regions.GetAll().Any(sim =>
                    (string.Equals(sim.Name, region.Name, StringComparison.OrdinalIgnoreCase) ||
                     sim.Handle == region.Handle) &&
                    sim.Id != UUID.Zero))
                return;
            if (!_cacheName.ContainsKey(region.Name))
            {
                _cacheName.TryAdd(region.Name, region);
            }

            if (!_cacheHandle.ContainsKey(region.Handle))
            {
                _cacheHandle.TryAdd(region.Handle, region);
            }

            // Replaces older entries that share the name or the handle, such as an earlier one
            // stored without a UUID.
            _regions.Remove(region.Name, region.Handle);
            _regions.Add(region);
        }

        /// <summary>
        /// Add with UUID and handle but no name. If a stored region matches by handle or UUID and
        /// already has a non-empty name, it is kept and the call does nothing. Otherwise matching
        /// entries are replaced, the new one is stored, and a cache notification is sent.
        /// </summary>
        public async Task Add(UUID regionUUID, ulong regionHandle)
        {
            var region = new Region(regionHandle, regionUUID);
            // If the handle or the UUID are identical and the name is not empty keep existing entry.
            if (_regions.GetAll().Any(sim =>
                    (sim.Handle == region.Handle || sim.Id == region.Id) && !string.IsNullOrEmpty(sim.Name)))
                return;

            if (!_cacheUUID.ContainsKey(region.Id))
            {
                _cacheUUID.TryAdd(region.Id, region);
            }

            if (!_cacheHandle.ContainsKey(region.Handle))
            {
                _cacheHandle.TryAdd(region.Handle, region);
            }

            _regions.Remove(region.Id, region.Handle);
            _regions.Add(region);


            try
            {
                await _corrade.NotificationAssemblies.Execute("cache",
                    new CacheItemAddedEventArgs(CacheType.Region, region.Id.ToString(), region.Handle.ToString()));
            }
                // Fail if other task modifies the task queue.
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Takes name, handle and UUID from a simulator and uses the full three-key add.
        /// </summary>
        public async Task Add(OpenMetaverse.Simulator region)
        {
            await Add(region.Name, region.Handle, region.ID);
        }

        /// <summary>
        /// Merges another set into this one. Regions not already contained are indexed with TryAdd,
        /// so existing keys keep their regions, and are stored without removing conflicting
        /// entries. One notification is sent per region added.
        /// </summary>
        private async Task Add(Regions regions)
        {
            foreach (var existingRegion in regions.GetAll())
            {
                if (_regions.Contains(existingRegion))
                    continue;

                _cacheUUID.TryAdd(existingRegion.Id, existingRegion);
                _cacheName.TryAdd(existingRegion.Name, existingRegion);
                _cacheHandle.TryAdd(existingRegion.Handle, existingRegion);
                _regions.Add(existingRegion);

                // publish cache item added notification
                try
                {
                    await _corrade.NotificationAssemblies.Execute("cache",
                        new CacheItemAddedEventArgs(CacheType.Region, existingRegion.Id.ToString(),
                            existingRegion.Handle.ToString()));
                }
                    // Fail if other task modifies the task queue.
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (NullReferenceException)
                {
                }
            }
        }

        /// <summary>
        /// Runs from the constructor. If the token is cancelled while waiting for the file
        /// semaphore, it returns without reading the file and without releasing a semaphore it
        /// never acquired.
        /// </summary>
        private async Task Load(CancellationToken cancellationToken)
        {
            try
            {
                await _fileLock.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                // Reads the file and validates it against the regions schema, whose namespace
                // matches the XmlRoot of Regions.
                var result = await Serializer.Deserialize<Regions>(Regions.XmlSerializer,
                    "urn:corrade-regions-schema", Constants.Files.RegionsSchema, _cacheFile);

                switch (result)
                {
                    case SerializationSuccess<Regions> serializationSuccess:
                        // Emit errors, if any, and do not load cache.
                        if (!(serializationSuccess.ValidationEventArgs is null))
                        {
                            foreach (var args in serializationSuccess.ValidationEventArgs)
                            {
                                switch (args.Severity)
                                {
                                    case XmlSeverityType.Error:
                                        _log.Error(new LogMessage($"{Strings.Error_validating_XML} {args.Message}"), args.Exception);
                                        break;
                                    case XmlSeverityType.Warning:
                                        _log.Warn(new LogMessage($"{Strings.Error_validating_XML} {args.Message}"), args.Exception);
                                        break;
                                }
                            }

                            // Any validation error rejects the whole file and leaves the cache
                            // empty. Warnings are only logged, and the data still loads.
                            if (serializationSuccess.ValidationEventArgs.Any(static args =>
                                    args.Severity == XmlSeverityType.Error))
                            {
                                return;
                            }
                        }

                        // Load regions store.
                        _regions.Add(serializationSuccess.Data);
                        // Each region is indexed only under the keys it actually has: a zero UUID
                        // or an empty name is skipped for that index, while the handle is always
                        // indexed. Example: a region with name "Foo", handle 1 and zero UUID is
                        // found by Get("Foo") and Get(1) but not by UUID.
                        foreach (var region in serializationSuccess.Data.Region)
                        {
                            if (region.Id != UUID.Zero)
                                _cacheUUID.TryAdd(region.Id, region);
                            if (!string.IsNullOrEmpty(region.Name))
                                _cacheName.TryAdd(region.Name, region);
                            _cacheHandle.TryAdd(region.Handle, region);
                        }
                        break;
                    // A failed read is logged, and the cache starts empty.
                    case SerializationFailure<Regions> serializationFailure:
                        _log.Warn(new LogMessage($"{Strings.Unable_to_load_cache} {_cacheFile} {serializationFailure.Exception.Message}"));
                        break;
                }
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException || ex is FileNotFoundException)
            {
                // A missing file or folder is expected before the first save, so it is logged only
                // at info level.
                _log.Info(new LogMessage($"{Strings.Cache_file_does_not_exist} {_cacheFile}"));
            }
            catch (Exception ex)
            {
                _log.Warn(new LogMessage($"{Strings.Unable_to_load_cache} {_cacheFile} {ex.Message}"));
            }
            finally
            {
                // Release the lock
                _fileLock.Release();
            }
        }

        /// <summary>
        /// Reached through the set-changed event. Like Load, it returns without saving if cancelled
        /// while waiting for the file semaphore.
        /// </summary>
        private async Task Save(CancellationToken cancellationToken)
        {
            // Acquire lock, cancel if requested.
            try
            {
                await _fileLock.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                // Do not save if there is nothing to save.
                if (_regions.Count == 0) 
                    return;

                // Creates the folders leading to the file. On failure the exception is logged as
                // an error and rethrown; the catch below logs it again as a warning, and the
                // finally still frees the semaphore.
                if (!_cacheFile.CreatePathTo(out Exception fileEx))
                {
                    _log.Error(new LogMessage($"{Strings.Could_not_create_path_to_file} {_cacheFile} {fileEx.Message}"), fileEx);
                    throw fileEx;
                }
                // Writes the whole set with the shared serializer. Success and failure come back
                // as result types and are logged rather than thrown.
                var result = await Serializer.Serialize(_regions, Regions.XmlSerializer, _cacheFile, cancellationToken);
                switch (result)
                {
                    // On success log and return.
                    case SerializationSuccess<Regions>:
                        _log.Info(new LogMessage($"{Strings.Cache_saved} {_cacheFile}"));
                        break;
                    case SerializationFailure<Regions> failure:
                        _log.Warn(new LogMessage($"{Strings.Unable_to_save_cache} {_cacheFile} {failure.Exception.Message}"));
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Warn(new LogMessage($"{Strings.Unable_to_save_cache} {_cacheFile} {ex.Message}"));
            }
            finally
            {
                // Release the lock
                _fileLock.Release();
            }
        }
    }

    /// <summary>
    /// Root of the cache file, written as a Regions element in the cache namespace with one Region
    /// element per stored region. It is also the live set RegionCache works with: it wraps a
    /// RegionStore and re-raises its change event as its own.
    /// </summary>
    [Serializable]
    [XmlRoot(Namespace = "urn:corrade-regions-schema", ElementName = "Regions")]
    [XmlInclude(typeof(Region))]
    public class Regions : IDisposable
    {
        /// <summary>
        /// One shared serializer for reading and writing cache files.
        /// </summary>
        [XmlIgnore] public static readonly XmlSerializer XmlSerializer = new XmlSerializer(typeof(Regions));

        /// <summary>
        /// Static, so every Regions instance, including one produced by deserialization, waits on
        /// the same semaphore. It is not reentrant, so code holding it must not call another member
        /// that waits on it.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Set behind this wrapper. Its own Add and RemoveWhere take the set's separate semaphore
        /// while this one is held.
        /// </summary>
        private readonly RegionStore RegionStore = new RegionStore();

        public Regions()
        {
            RegionStore.RegionStoreUpdated += RegionStore_RegionStoreUpdated;
        }

        /// <summary>
        /// Reading returns a copy of the set as an array, so the serializer writes a snapshot taken
        /// under the lock.
        /// </summary>
        [XmlElement(ElementName = "Region")]
        public Region[] Region
        {
            get
            {
                _lock.Wait();
                try
                {
                    return RegionStore.ToArray();
                }
                finally
                {
                    _lock.Release();
                }
            }
            // Writing merges rather than replaces: regions already contained are skipped and the
            // rest are added, which is how a deserialized array reaches the set.
            set
            {
                _lock.Wait();
                try
                {
                    // Add missing regions to store
                    foreach (var region in value)
                    {
                        if (!RegionStore.Contains(region))
                        {
                            RegionStore.Add(region);
                        }
                    }
                }
                finally
                {
                    _lock.Release();
                }
            }
        }

        [XmlElement(ElementName = "Count")]
        public int Count
        {
            get
            {
                _lock.Wait();
                try
                {
                    return RegionStore.Count;
                }
                finally
                {
                    _lock.Release();
                }
            }
        }

        public void Dispose()
        {
            RegionStore.RegionStoreUpdated -= RegionStore_RegionStoreUpdated;
        }

        /// <summary>
        /// Raised after the inner set changes, with this wrapper as sender; RegionCache listens to
        /// it to schedule saves.
        /// </summary>
        public event EventHandler RegionStoreUpdated;

        /// <summary>
        ///     Called when a region store was updated.
        /// </summary>
        /// <param name="sender">the region store</param>
        /// <param name="e">event data</param>
        private void RegionStore_RegionStoreUpdated(object sender, EventArgs e)
        {
            RegionStoreUpdated?.Invoke(this, e);
        }

        /// <summary>
        /// Accepts any object and ignores anything that is not a Region.
        /// </summary>
        [UsedImplicitly]
        public void Add(object obj)
        {
            if (obj is Region region)
            {
                _lock.Wait();
                try
                {
                    RegionStore.Add(region);
                }
                finally
                {
                    _lock.Release();
                }
            }
        }

        public void Add(Region region)
        {
            _lock.Wait();
            try
            {
                RegionStore.Add(region);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Takes the lock once per region rather than for the whole merge, and walks the other
        /// wrapper's set directly without its lock.
        /// </summary>
        public void Add(Regions regions)
        {
            foreach (var region in regions.RegionStore)
            {
                _lock.Wait();
                try
                {
                    RegionStore.Add(region);
                }
                finally
                {
                    _lock.Release();
                }
            }
        }

        /// <summary>
        /// An iterator. The semaphore is taken when enumeration starts and released when it ends or
        /// the enumerator is disposed, so a LINQ call like Any releases it as it returns. Calling a
        /// locking member of any Regions from inside the loop would wait on the lock the loop
        /// holds.
        /// </summary>
        public IEnumerable<Region> GetAll()
        {
            _lock.Wait();
            try
            {
                foreach (var region in RegionStore)
                {
                    yield return region;
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        public bool Contains(Region region)
        {
            _lock.Wait();
            try
            {
                return RegionStore.Contains(region);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Removes every region that matches on any one key: name ignoring case, handle, or UUID.
        /// Example: Remove("foo", 2, B) removes both ("Foo", 1, A) and ("Bar", 2, C).
        /// </summary>
        public void Remove(string name, ulong handle, UUID id)
        {
            _lock.Wait();
            try
            {
                RegionStore.RemoveWhere(sim =>
                    string.Equals(sim.Name, name, StringComparison.OrdinalIgnoreCase) || sim.Handle.Equals(handle) ||
                    sim.Id == id);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Removes regions matching by UUID or by handle.
        /// </summary>
        public void Remove(UUID id, ulong handle)
        {
            _lock.Wait();
            try
            {
                RegionStore.RemoveWhere(sim => sim.Id == id || sim.Handle == handle);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Removes regions matching by name (ignoring case) or by handle.
        /// </summary>
        public void Remove(string name, ulong handle)
        {
            _lock.Wait();
            try
            {
                RegionStore.RemoveWhere(sim => string.Equals(sim.Name, name, StringComparison.OrdinalIgnoreCase) ||
                                               sim.Handle == handle);
            }
            finally
            {
                _lock.Release();
            }
        }
    }

    /// <summary>
    /// Hash set whose Add and RemoveWhere raise a change event. Both hide rather than override the
    /// HashSet members, so calls made through a HashSet&lt;Region&gt; or interface reference skip
    /// the lock and the event. Contains, Count and enumeration are the unlocked base members.
    /// </summary>
    public class RegionStore : HashSet<Region>
    {
        /// <summary>
        /// Static, so shared by every RegionStore instance.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Unlike HashSet.Add, this returns true when the region was already present. It raises the
        /// event only when a new element actually went in.
        /// </summary>
        public new bool Add(Region region)
        {
            _lock.Wait();
            try
            {
                // If the element is already in the hash set, then stop processing.
                if (Contains(region))
                    return true;
                var result = base.Add(region);
                if (result)
                    RegionStoreUpdated?.Invoke(this, EventArgs.Empty);
                return result;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Removes every region the predicate matches and returns how many went, raising the change
        /// event while still holding the lock.
        /// </summary>
        public new int RemoveWhere(Predicate<Region> match)
        {
            _lock.Wait();
            try
            {
                var result = base.RemoveWhere(match);
                if (result != -1)
                    RegionStoreUpdated?.Invoke(this, EventArgs.Empty);
                return result;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Handlers run while the set's semaphore is held, so they must not call Add or RemoveWhere
        /// on any RegionStore.
        /// </summary>
        public event EventHandler RegionStoreUpdated;
    }
}
