using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Schema;
using Corrade.Grid;
using Corrade.Helpers.IO;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization.XML;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Cache
{
    /// <summary>
    /// Tracks friends who can be seen on the world map, polls them every update interval, raises
    /// added, moved and removed events, and saves the set to an XML file once changes stop for a
    /// second.
    /// </summary>
    public class MapFriendCache : IDisposable
    {
        /// <summary>
        /// Static, so every instance shares one lock and loads and saves of any cache file never
        /// overlap.
        /// </summary>
        private static readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);
        private readonly string _cacheFile;
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private readonly ScheduledContinuation _scheduledContinuation;
        private readonly int _servicesTimeout;
        private readonly int _updateMilliseconds;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _loadTask;
        private MapFriends _mapFriends;
        private Task _mapTask;

        public MapFriendCache(Corrade corrade, string cacheFile, int millisecondsUpdate, int servicesTimeout, Log log,
            CancellationToken cancellationToken)
            : this()
        {
            _corrade = corrade;
            _cacheFile = cacheFile;
            _log = log;
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            // Begin loading the cache in the background.
            _loadTask = Load(cancellationToken);
            // The handler is attached after Load starts, so entries that Load adds can still raise
            // it and schedule a save of the same contents.
            _mapFriends.MapFriendsUpdated += MapFriends_MapFriendsUpdated;
            _servicesTimeout = servicesTimeout;
            _updateMilliseconds = millisecondsUpdate;
            // The loop stops when either the caller's token or the internal source is cancelled,
            // because MapTask links both.
            _mapTask = MapTask(cancellationToken, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Runs first through the this() chain, so the store and scheduler exist before Load and
        /// the event subscription use them.
        /// </summary>
        private MapFriendCache()
        {
            _mapFriends = new MapFriends();
            _scheduledContinuation = new ScheduledContinuation();
        }

        public void Dispose()
        {
            if (_loadTask is not null)
            {
                // Waiting here happens before the internal source is cancelled, so a load that is
                // still running finishes rather than leaving the file lock held.
                _loadTask.Wait(_cancellationToken);
                _loadTask.Dispose();
                _loadTask = null;
            }
            // Cancelling ends MapTask's delay, which ends the polling loop.
            _cancellationTokenSource?.Cancel();
            if (!_mapTask.IsCanceled)
            {
                _mapTask.Wait(CancellationToken.None);
            }
            if (_mapTask is not null)
            {
                _mapTask.Dispose();
                _mapTask = null;
            }
            if (_mapFriends is not null)
            {
                _mapFriends.MapFriendsUpdated -= MapFriends_MapFriendsUpdated;
                _mapFriends.Dispose();
                _mapFriends = null;
            }
        }

        private void MapFriends_MapFriendsUpdated(object sender, EventArgs e)
        {
            // Schedule a continuation operation on the cache that defers the save until no cache operations occur for a second.
            _scheduledContinuation.Schedule(1000, async () => await Save(_cancellationToken));
        }

        /// <summary>
        ///     Attempts to add an mapFriend to the cache if it does not exist.
        /// </summary>
        /// <param name="mapFriend">the mapFriend that should be added</param>
        /// <returns>true if the mapFriend was added to the cache or false if it already exists</returns>
        public bool Add(MapFriend mapFriend)
        {
            // Returns true for a friend already present, so callers cannot tell "added" from
            // "already cached" even though the summary says otherwise.
            return Contains(mapFriend) || _mapFriends.Add(mapFriend);
        }

        /// <summary>
        ///     Adds items stored in MapFriends to the cache, omitting duplicates.
        /// </summary>
        /// <param name="mapFriends">the items that should be added to the cache</param>
        /// <returns>true if the items were added to the cache</returns>
        public bool Add(MapFriends mapFriends)
        {
            var mapFriendSet = new List<MapFriend>();
            foreach (var mapFriend in mapFriends.MapFriend.Where(mapFriend => !Contains(mapFriend)))
            {
                mapFriendSet.Add(mapFriend);
            }

            // Only entries whose Id is not yet cached are passed on. An empty list still reaches
            // the store, and the store decides the result.
            return _mapFriends.Add(mapFriendSet);
        }

        /// <summary>
        ///     Attempts to retrieve a mapFriend from the cache.
        /// </summary>
        /// <param name="agentUUID">the UUID of the agent to retrieve</param>
        /// <returns>a mapFriend object from the cache if it exists or null if it doesn't</returns>
        public MapFriend Get(UUID agentUUID)
        {
            if (!_mapFriends.TryGetValue(agentUUID, out var mapFriend))
            {
                return null;
            }

            return mapFriend;
        }

        /// <summary>
        ///     Attempts to remove an agent from the cache.
        /// </summary>
        /// <param name="mapFriend">the mapFriend that should be removed</param>
        /// <returns>
        ///     true if the mapFriend was removed or did not exist or false if the mapFriend existed and it could not be
        ///     removed from the cache
        /// </returns>
        public bool Remove(MapFriend mapFriend)
        {
            // A missing entry counts as removed, so the method is safe to call twice.
            if (!Contains(mapFriend))
            {
                return true;
            }

            return _mapFriends.TryRemove(mapFriend.Id, out _);
        }

        private async Task MapTask(params CancellationToken[] cancellationTokens)
        {
            try
            {
                using (var combinedCancellationTokenSource =
                       CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens))
                {
                    CancellationToken cancellationToken = combinedCancellationTokenSource.Token;
                    do
                    {
                        // The delay comes before the first pass, so nothing is mapped until one
                        // interval has elapsed after construction.
                        await Task.Delay(_updateMilliseconds, cancellationToken);
                        // check if corrade was disposed
                        if (_corrade.Network is null || !_corrade.Network.Connected ||
                            _corrade.Network.CurrentSim is null)
                        {
                            // While disconnected the loop keeps waiting instead of exiting, and
                            // polling resumes once the network is back.
                            continue;
                        }

                        _log.Debug(new LogMessage(Strings.Mapping_friends));
                        // A copy of the friend list is enumerated so that friend-list changes
                        // during the pass cannot break the enumeration. All friends are mapped
                        // concurrently.
                        await Task.WhenAll(_corrade.Friends.FriendList.Copy().Values.Select(friend =>
                            MapFriend(friend, cancellationToken)));
                    } while (!cancellationToken.IsCancellationRequested);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                // Do not handle this exception as the cancel may occur at any time due to user input.
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Friend_tracking_thread_failure, ex.Message), ex);
            }
        }

        public event EventHandler<MapFriendMovementEventArgs> MapFriendMovement;

        public event EventHandler<MapFriendAddedEventArgs> MapFriendAdded;

        public event EventHandler<MapFriendRemovedEventArgs> MapFriendRemoved;

        /// <summary>
        ///     Maps a friend if possible.
        /// </summary>
        /// <remarks>
        ///     This method won't map a friend based on whether it can or cannot be seen on the map.
        ///     If a friend can't be seen and the friend is mapped by Corrade that exists in the cache
        ///     then the cache will be updated and an event invoked to signal the map friend removal.
        ///     In the reverse case a map friend found will be added to the cache and added to the
        ///     event invoked.
        ///     This is the correct approach to ensure valid cache entries at all times.
        /// </remarks>
        /// <param name="info"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task MapFriend(FriendInfo info, CancellationToken cancellationToken)
        {
            // find the mapfriend in the cache
            var cacheMapFriend = Get(info.UUID);
            // Map visibility is checked before online state, so an offline friend who withdrew map
            // rights is still removed. An offline friend who is still visible keeps their last
            // cached position.
            if (!info.CanSeeThemOnMap)
            {
                if (cacheMapFriend is null)
                {
                    return;
                }

                Remove(cacheMapFriend);

                MapFriendRemoved?.Invoke(this, new MapFriendRemovedEventArgs(cacheMapFriend));
                return;
            }

            if (!info.IsOnline)
            {
                return;
            }

            _log.Debug(new LogMessage(Strings.Mapping_friend, info.UUID));
            // start mapping
            var mapFriendResolved = await MapFriend(_corrade, info.UUID, _servicesTimeout);
            if (!mapFriendResolved.success)
            {
                _log.Warn(new LogMessage(Strings.Could_not_map_friend, info.UUID));
                return;
            }

            // resolve the name
            var (resolveRegionNameSuccess, regionName) = Resolvers.RegionHandleToName(_corrade,
                mapFriendResolved.FriendFoundReplyEventArgs.RegionHandle, 60 * 1000, cancellationToken);
            if (!resolveRegionNameSuccess)
            {
                _log.Warn(new LogMessage(Strings.Could_not_retrieve_region_name));
                return;
            }

            // resolve the name
            var (resolveAgentNameSuccess, agentName) =
                await Resolvers.AgentUUIDToName(_corrade, info.UUID, _servicesTimeout, cancellationToken);
            if (!resolveAgentNameSuccess)
            {
                _log.Warn(new LogMessage(Strings.Could_not_retrieve_agent_name));
                return;
            }

            // The entry takes its Id from the reply's AgentID, which FriendFoundReply only accepts
            // when it equals info.UUID.
            var mapFriend =
                new MapFriend(agentName, mapFriendResolved.FriendFoundReplyEventArgs.AgentID)
                {
                    Region = regionName,
                    Position = mapFriendResolved.FriendFoundReplyEventArgs.Location
                };

            // check to see if the friend has moved
            if (cacheMapFriend is not null)
            {
                // A shift under 1 m inside the same region, compared case-insensitively, is
                // treated as no movement, so small drift raises no event and no save.
                if (Vector3.Distance(cacheMapFriend.Position, mapFriend.Position) < 1f &&
                    string.Equals(cacheMapFriend.Region, mapFriend.Region, StringComparison.OrdinalIgnoreCase))
                {
                    // nothing to do ...
                    return;
                }

                // Remove and Add replace the cached entry, so both Position and Region are
                // updated. Each call raises the store's update event.
                Remove(cacheMapFriend);
                Add(mapFriend);
                MapFriendMovement?.Invoke(this, new MapFriendMovementEventArgs(mapFriend));
                return;
            }

            // this is a new friend, so add it and invoke the map friend added event
            Add(mapFriend);
            MapFriendAdded?.Invoke(this, new MapFriendAddedEventArgs(mapFriend));
        }

        /// <summary>
        ///     Maps friends.
        ///     If the friend is on the map then the event returns the estimated position of the friend and the region.
        /// </summary>
        /// <param name="client">Corrade</param>
        /// <param name="agentUUID">UUID of the friend to be mapped</param>
        /// <param name="millisecondsTimeout">milliseconds before the mapping times out</param>
        /// <returns></returns>
        private static async Task<(bool success, FriendFoundReplyEventArgs
            FriendFoundReplyEventArgs)> MapFriend(GridClient client,
                UUID agentUUID, int millisecondsTimeout)
        {
            var taskCompletionSource = new TaskCompletionSource<(bool, FriendFoundReplyEventArgs)>();
            using var cancellationTokenSource = new CancellationTokenSource();
            // fail the mapping if no reply arrives before the timeout elapses
            var taskDelay =
                Task.Delay(millisecondsTimeout, cancellationTokenSource.Token).ContinueWith(_ =>
                    taskCompletionSource.TrySetResult((false, null)),
                    cancellationTokenSource.Token);

            void FriendFoundReply(object sender, FriendFoundReplyEventArgs args)
            {
                if (args.AgentID.Equals(agentUUID))
                {
                    taskCompletionSource.TrySetResult((true, args));
                }
            }

            // The handler is attached before the request is sent, so a fast reply cannot be
            // missed.
            client.Friends.FriendFoundReply += FriendFoundReply;
            client.Friends.MapFriend(agentUUID);
            var result = await taskCompletionSource.Task;
            // The handler is detached on both the timeout path and the reply path. On exit,
            // disposing the source cancels the pending delay continuation.
            client.Friends.FriendFoundReply -= FriendFoundReply;
            return result;
        }

        /// <summary>
        ///     Determines whether a mapFriend is in the cache.
        /// </summary>
        /// <param name="mapFriend">the mapFriend</param>
        /// <returns>true if the mapFriend could be found</returns>
        private bool Contains(MapFriend mapFriend)
        {
            return _mapFriends.Contains(mapFriend);
        }

        private async Task Load(CancellationToken cancellationToken)
        {
            try
            {
                // A cancelled wait returns before the try block, so Release is never called for a
                // lock that was not taken.
                await _fileLock.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                switch (await Serializer.Deserialize<MapFriends>(MapFriends.XmlSerializer,
                            "urn:corrade-mapfriends-schema", Constants.Files.MapFriendsSchema, _cacheFile))
                {
                    case SerializationSuccess<MapFriends> success:
                        if (success.ValidationEventArgs != null)
                        {
                            foreach (var args in success.ValidationEventArgs)
                            {
                                switch (args.Severity)
                                {
                                    case XmlSeverityType.Error:
                                        _log.Error(
                                            new LogMessage(Strings.Error_validating_XML, args.Message),
                                            args.Exception);
                                        break;
                                    case XmlSeverityType.Warning:
                                        _log.Warn(
                                            new LogMessage(Strings.Error_validating_XML, args.Message),
                                            args.Exception);
                                        break;
                                }
                            }

                            // Any schema error discards the whole file, and all messages are
                            // logged first. Warnings alone still let the entries load.
                            if (success.ValidationEventArgs.Any(args => args.Severity is XmlSeverityType.Error))
                            {
                                return;
                            }
                        }

                        foreach (var mapFriend in success.Data.MapFriend)
                        {
                            _mapFriends.Add(mapFriend);
                        }

                        break;
                    case SerializationFailure<MapFriends> failure:
                        _log.Warn(
                            new LogMessage(Strings.Unable_to_load_cache, _cacheFile, failure.Exception.Message));
                        break;
                }
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
            {
                // There wasn't a saved cache. This might be the first time running this client or they may have deleted the cached file.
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

        private async Task Save(CancellationToken cancellationToken)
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
                // An empty cache is never written, so a file from an earlier run is left unchanged
                // when every friend has been removed.
                if (_mapFriends.Count == 0)
                {
                    return;
                }
                if (!_cacheFile.CreatePathTo(out var ex))
                {
                    _log.Error(
                        new LogMessage(Strings.Could_not_create_path_to_file, _cacheFile, ex.Message),
                        ex);
                    // The rethrow is caught by the handler below, logged again as a warning, and
                    // the lock is still released.
                    throw ex;
                }
                switch (await Serializer.Serialize(_mapFriends, MapFriends.XmlSerializer, _cacheFile, cancellationToken))
                {
                    case SerializationSuccess<MapFriends> _:
                        _log.Info(new LogMessage(Strings.Cache_saved, _cacheFile));
                        break;
                    case SerializationFailure<MapFriends> failure:
                        _log.Warn(new LogMessage(Strings.Unable_to_save_cache, _cacheFile, failure.Exception.Message));
                        break;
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

    public class MapFriendMovementEventArgs : EventArgs
    {
        public readonly MapFriend MapFriend;

        public MapFriendMovementEventArgs(MapFriend mapFriend)
        {
            MapFriend = mapFriend;
        }
    }

    public class MapFriendRemovedEventArgs : EventArgs
    {
        public readonly MapFriend MapFriend;

        public MapFriendRemovedEventArgs(MapFriend mapFriend)
        {
            MapFriend = mapFriend;
        }
    }
}
