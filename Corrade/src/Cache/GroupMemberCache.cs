/*
 * Keeps a list of group members that is saved to and loaded from an XML cache file, and raises
 * events as members join or leave the groups the bot belongs to. The constructor starts loading
 * the file, then starts a background sweep that runs every update interval. Each sweep asks the
 * grid for the current groups and, for each configured group with the member cache turned on,
 * fetches the member list and compares a hash of its member ids with the stored one. When the
 * hashes differ, it runs a leave pass and a join pass together, then stores the new hash. Every
 * change to the member list asks for a grouped save, and one static lock keeps loads and saves
 * from overlapping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Xml.Schema;
using Corrade.Helpers;
using Corrade.Helpers.IO;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization.XML;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using Serializer = Corrade.Serialization.XML.Serializer;

namespace Corrade.Cache
{
    public class GroupMemberCache : IDisposable
    {
        /// <summary>
        /// Static, so one lock is shared by every instance in the process: the load and save of one
        /// cache can never overlap those of another, even for different files.
        /// </summary>
        private static readonly SemaphoreSlim FileLock = new SemaphoreSlim(1, 1);
        private readonly string _cacheFile;
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Maps a group UUID to the hex SHA-1 of its sorted member ids, as last seen in a completed
        /// join and leave pass or as seeded at construction. CheckJoinPart compares against it to
        /// skip the full diff when nothing changed.
        /// </summary>
        private readonly ConcurrentDictionary<UUID, string> _groupMemberHashes;
        private readonly GroupMembers _groupMembers;
        private readonly Log _log;
        private readonly ScheduledContinuation _scheduledContinuation;
        private readonly int _servicesTimeout;
        /// <summary>
        /// Pause before each sweep starts; the first sweep also waits this long after construction.
        /// </summary>
        private readonly int _updateMilliseconds;
        private Task _checkGroupMembersTask;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Task _loadTask;

        public event EventHandler<GroupMemberJoinedEventArgs> GroupMemberJoined;
        public event EventHandler<GroupMemberPartedEventArgs> GroupMemberParted;

        /// <summary>
        /// The chained private constructor runs first and creates the collections that this body
        /// uses.
        /// </summary>
        public GroupMemberCache(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            string cacheFile,
            int millisecondsUpdate,
            int servicesTimeout,
            Log log, CancellationToken cancellationToken) : this()
        {
            _corrade = corrade;
            _configuration = configuration;
            _cacheFile = cacheFile;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            // Load is not awaited here. It runs under FileLock and fills _groupMembers when the
            // file has been read, so other code can run before the members appear.
            _loadTask = Load(cancellationToken);
            _groupMembers.GroupMembersUpdated += GroupMembers_GroupMembersUpdated;
            // Seeds the per-group hashes from whatever members _groupMembers holds at this moment,
            // using the same HashUUID as the sweep so the two can be compared.
            ComputeMemberHashes();
            _servicesTimeout = servicesTimeout;
            _updateMilliseconds = millisecondsUpdate;
            // The timeout and interval are assigned above this line because the sweep loop reads
            // both as soon as it starts.
            _checkGroupMembersTask = CheckGroupMembers(_cancellationToken);
        }

        private GroupMemberCache()
        {
            _groupMembers = new GroupMembers();
            _groupMemberHashes = new ConcurrentDictionary<UUID, string>();
            _scheduledContinuation = new ScheduledContinuation();
        }

        public void Dispose()
        {
            if (_loadTask != null)
            {
                // Blocks until loading ends, so the load cannot add members after the handlers
                // below are detached.
                _loadTask.Wait(_cancellationToken);
                _loadTask.Dispose();
                _loadTask = null;
            }

            _groupMembers.GroupMembersUpdated -= GroupMembers_GroupMembersUpdated;
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            if (_checkGroupMembersTask != null)
            {
                // Dispose cancels nothing itself, so this wait returns only once the sweep loop
                // exits, which happens when the constructor's token is cancelled.
                if (!_checkGroupMembersTask.IsCanceled)
                {
                    _checkGroupMembersTask.Wait(CancellationToken.None);
                }

                _checkGroupMembersTask.Dispose();
                _checkGroupMembersTask = null;
            }
        }

        /// <summary>
        /// Every member list change asks for a save 1000 ms later. The save runs under FileLock, so
        /// it waits for any load or save already in progress.
        /// </summary>
        private void GroupMembers_GroupMembersUpdated(object sender, EventArgs e)
        {
            // Grouped save
            _scheduledContinuation.Schedule(1000, async () => await Save(_cancellationToken));
        }

        /// <summary>
        /// Swaps in the object that raised the event, so later sweeps read the group list and cache
        /// flags from it.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Returns the live member collection itself and not a copy.
        /// </summary>
        public IEnumerable<GroupMember> GetAll()
        {
            return _groupMembers.GroupMember;
        }

        /// <summary>
        /// Filtering is lazy: nothing is read until the caller enumerates, and only members whose
        /// GroupId equals the given UUID are yielded.
        /// </summary>
        public IEnumerable<GroupMember> GetGroupMembers(UUID groupUUID)
        {
            foreach (var m in _groupMembers.GroupMember)
            {
                if (!m.GroupId.Equals(groupUUID)) continue;
                yield return m;
            }
        }

        /// <summary>
        /// If the group name cannot be resolved, the error is logged and no members are added.
        /// </summary>
        public async Task Add(UUID groupUUID, IDictionary<UUID, OpenMetaverse.GroupMember> members, CancellationToken cancellationToken)
        {
            (bool success, string group) = await Grid.Resolvers.GroupUUIDToName(_corrade, groupUUID, _servicesTimeout, cancellationToken);
            if (!success)
            {
                _log.Error(new LogMessage(Strings.Could_not_retrieve_group_name, groupUUID));
                return;
            }
            await Add(group, groupUUID, members, cancellationToken);
        }

        public bool Remove(GroupMember groupMember)
        {
            return _groupMembers.Remove(groupMember);
        }

        /// <summary>
        /// All member names are resolved in one call before the loop. A member is skipped if they
        /// are already in the group, if their name did not resolve, or if the name does not split
        /// into a first and last name. Every other member is added and announced through
        /// GroupMemberJoined.
        /// </summary>
        private async Task Add(
            string group,
            UUID groupUUID,
            IDictionary<UUID, OpenMetaverse.GroupMember> members,
            CancellationToken cancellationToken)
        {
            ConcurrentDictionary<UUID, string> agents =
                await Grid.Resolvers.AgentUUIDToName(_corrade, _servicesTimeout, members.Keys, cancellationToken);

            foreach (var (key, foundMember) in members)
            {
                // Skip if already registered.
                if (_groupMembers.IsMemberInGroup(key, groupUUID))
                    continue;
                if (!agents.TryGetValue(key, out string agent))
                    continue;
                if (!Grid.Helpers.TryGetFullName(agent, out (string firstName, string lastName) avatarName))
                {
                    _log.Error(new LogMessage(Strings.Failed_resolving_full_name, agent));
                    continue;
                }
                GroupMember groupMember = new GroupMember(group, groupUUID,
                    avatarName.firstName,
                    avatarName.lastName,
                    (string)key,
                    foundMember.OnlineStatus);
                Add(groupMember);
                _log.Debug(new LogMessage(Strings.Added_group_member,
                    $"{groupMember.FirstName} {groupMember.LastName} ({groupMember.Id}) to {groupMember.Group}"));
                GroupMemberJoined?.Invoke(this, new GroupMemberJoinedEventArgs(groupMember));
            }
        }

        /// <summary>
        /// The loop waits before each sweep and skips the sweep while there is no connection or no
        /// current simulator.
        /// </summary>
        private async Task CheckGroupMembers(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(_updateMilliseconds, cancellationToken);

                    if (_corrade.Network is not {
                            Connected: true
                        })
                        continue;
                    if (_corrade.Network.CurrentSim == null)
                        continue;

                    _log.Debug(new LogMessage(Strings.Updating_group_members));
                    (bool success, IDictionary<UUID, string> groups) =
                        await Grid.Services.GetCurrentGroups(_corrade, _servicesTimeout, cancellationToken);
                    if (!success)
                    {
                        _log.Warn(new LogMessage(Strings.Could_not_retrieve_current_groups));
                        continue;
                    }

                    _log.Debug(new LogMessage(Strings.Checking_for_joined_and_parted_group_members));

                    foreach (var (key, value) in groups)
                    {
                        // A group the bot belongs to is swept only if it is in the configuration
                        // and has its member cache enabled.
                        if (!_configuration.Groups.Contains(value)) continue;
                        if (!_configuration.Groups.IsGroupMemberCacheEnabled(value))
                        {
                            _log.Debug(new LogMessage(Strings.Group_has_member_cache_disabled, value));
                            continue;
                        }

                        await CheckJoinPart(new KeyValuePair<UUID, string>(key, value), cancellationToken);
                        // Groups are checked one after another with a one-second pause between
                        // them, never in parallel.
                        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Group_members_sweep_thread_failure, ex.Message), ex);
            }
        }

        /// <summary>
        /// Members are grouped by GroupId and each group gets one hash. TryAdd leaves any hash
        /// already stored for a group unchanged.
        /// </summary>
        private void ComputeMemberHashes()
        {
            foreach (var group in GetAll().GroupBy(member => member.GroupId))
            {
                string groupHash = HashUUID(group.AsEnumerable().Select((groupMember) => groupMember.Id));
                _groupMemberHashes.TryAdd(group.Key, groupHash);
            }
        }

        /// <summary>
        /// Sorting first makes the hash depend only on which ids are present: the members {B, A}
        /// and {A, B} give the same hash. The ids are joined without a separator and hashed as
        /// ASCII.
        /// </summary>
        private static string HashUUID(IEnumerable<UUID> ids)
        {
            var idsArray = ids.ToArray();
            Array.Sort(idsArray);
            using var stream = new MemoryStream(Encoding.ASCII.GetBytes(string.Join("", idsArray)));
            using var sha1 = SHA1.Create();
            var hash = sha1.ComputeHash(stream);
            return HexStringFromBytes(hash);
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, for example 10 becomes "0a". The 20-byte
        /// SHA-1 result therefore gives a 40-character string.
        /// </summary>
        private static string HexStringFromBytes(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (var b in bytes)
            {
                var hex = b.ToString("x2");
                sb.Append(hex);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The connection is checked again here because time has passed since the sweep's own
        /// check, including the pauses between groups.
        /// </summary>
        private async Task CheckJoinPart(KeyValuePair<UUID, string> group, CancellationToken cancellationToken)
        {
            // Check that we have a connection to the simulators
            if (_corrade.Network is not { Connected: true })
                return;
            if (_corrade.Network.CurrentSim == null)
                return;

            (bool success, IDictionary<UUID, OpenMetaverse.GroupMember> members) =
                await Grid.Services.GetGroupMembers(_corrade, group.Key, _servicesTimeout, cancellationToken);
            if (!success)
            {
                _log.Warn(new LogMessage(Strings.Could_not_retrieve_current_group_members, group.Value));
                return;
            }

            (bool retrieveSuccess, OpenMetaverse.Group currentGroup) =
                await Grid.Services.RequestGroup(_corrade, group.Key, _servicesTimeout, cancellationToken);
            if (!retrieveSuccess)
            {
                _log.Warn(new LogMessage(Strings.Could_not_retrieve_group, group.Value));
                return;
            }

            // If the list holds fewer members than the group reports, this sweep skips the group
            // without touching its stored hash, so the next sweep retries it.
            if (currentGroup.GroupMembershipCount > members.Count)
            {
                _log.Warn(new LogMessage(Strings.Could_not_retrieve_all_group_members, group.Value));
                return;
            }

            // The new hash is built from the fresh member keys so it can be compared with what the
            // last completed pass stored.
            string hash = HashUUID(members.Keys);

            // When the hashes match, membership is unchanged and only online status needs
            // updating, so both diff passes are skipped.
            if (_groupMemberHashes.TryGetValue(group.Key, out var existingHash) &&
                string.Equals(hash, existingHash, StringComparison.OrdinalIgnoreCase))
            {
                _log.Debug(new LogMessage(Strings.No_group_members_joined_or_parted,
                    group.Value));
                UpdateOnlineStatus(members, group);
                return;
            }

            // The new hash is stored once the part and join passes succeed. A later sweep that gets
            // the same member list therefore takes the fast path above instead of diffing again.
            var partedTask = CheckMembersParted(members, group, cancellationToken);
            var joinedTask = CheckMembersJoined(members, group, cancellationToken);
            // The continuation runs whether the passes succeed or fail, so online status is
            // updated either way. The hash is stored only when both passes succeed, so a failed
            // pass is retried on the next sweep. If the token is cancelled before the continuation
            // starts, the await throws, and the sweep loop catches that and ends.
            await Task.WhenAll([partedTask, joinedTask]).ContinueWith(task =>
                {
                    UpdateOnlineStatus(members, group);
                    if (task.IsCompletedSuccessfully)
                    {
                        _groupMemberHashes.AddOrUpdate(group.Key, hash, (_, _) => hash);
                        return;
                    }
                    if (task.Exception != null)
                    {
                        _log.Error(new LogMessage(Strings.Group_members_sweep_thread_failure,
                            task.Exception.GetBaseException().Message), task.Exception);
                    }
                },
                cancellationToken);
        }

        /// <summary>
        /// Walks the cached members of the group and looks each one up in the fresh list. The
        /// stored status is changed only when the two differ, ignoring case. Cached members missing
        /// from the fresh list are left alone here.
        /// </summary>
        private void UpdateOnlineStatus(IDictionary<UUID, OpenMetaverse.GroupMember> members, KeyValuePair<UUID, string> group)
        {
            foreach (var member in GetGroupMembers(group.Key))
            {
                if (!members.TryGetValue(member.Id, out OpenMetaverse.GroupMember cachedMember)) continue;
                if (string.Equals(member.Online, cachedMember.OnlineStatus, StringComparison.OrdinalIgnoreCase))
                    continue;
                _groupMembers.UpdateOnlineStatus(member.Id, member.GroupId, cachedMember.OnlineStatus);
            }
        }

        private async Task CheckMembersJoined(IDictionary<UUID, OpenMetaverse.GroupMember> groupMembers,
            KeyValuePair<UUID, string> group,
            CancellationToken cancellationToken)
        {
            // Members are sent in batches of at most 100. With a capacity of 100, SendAsync waits
            // whenever the block is full, so sending slows to the pace of the handler.
            var batchBlock = new BatchBlock<OpenMetaverse.GroupMember>(100,
                new GroupingDataflowBlockOptions
                {
                    CancellationToken = cancellationToken,
                    BoundedCapacity = 100
                });
            // Names are resolved once for the whole fresh list, including members already cached,
            // so each batch only does dictionary lookups.
            var agents = await Grid.Resolvers.AgentUUIDToName(_corrade, _servicesTimeout,
                groupMembers.Values.Select((member) => member.ID), cancellationToken);
            var (groupUUID, groupName) = group;
            // A capacity of 1 and a parallelism of 1 mean one batch is handled at a time and at
            // most one more is waiting. Adds and GroupMemberJoined events therefore happen in
            // order on one thread of work at a time.
            var actionBlock = new ActionBlock<OpenMetaverse.GroupMember[]>(members =>
            {
                foreach (var member in members)
                {
                    if (!agents.TryGetValue(member.ID, out var agent))
                        continue;
                    if (!Grid.Helpers.TryGetFullName(agent, out (string firstName, string lastName) avatarName))
                    {
                        _log.Error(new LogMessage(Strings.Failed_resolving_full_name, agent));
                        continue;
                    }
                    GroupMember groupMember = new GroupMember(groupName, groupUUID,
                        avatarName.firstName,
                        avatarName.lastName,
                        (string)member.ID,
                        member.OnlineStatus);
                    Add(groupMember);
                    _log.Debug(new LogMessage(Strings.Added_group_member,
                        $"{groupMember.FirstName} {groupMember.LastName} ({groupMember.Id}) to {groupMember.Group}"));
                    GroupMemberJoined?.Invoke(this, new GroupMemberJoinedEventArgs(groupMember));
                }
            }, new ExecutionDataflowBlockOptions
            {
                CancellationToken = cancellationToken,
                BoundedCapacity = 1,
                MaxDegreeOfParallelism = 1,
            });

            // Completion passes from the batch block to the action block. The link is disposed,
            // which unlinks the blocks, only when the method returns, after all work has finished.
            using var _ = batchBlock.LinkTo(actionBlock, new DataflowLinkOptions
            {
                PropagateCompletion = true,
            });
            foreach (var (key, member) in groupMembers)
            {
                // A member who is already cached only gets their online status refreshed and never
                // reaches the batch block, so no join event is raised for them.
                if (_groupMembers.Get(groupUUID, key, out var found))
                {
                    found.Online = member.OnlineStatus;
                    continue;
                }

                await batchBlock.SendAsync(member, cancellationToken);
            }

            // Completing the batch block sends any final partial batch on. With 250 new members,
            // the handler gets batches of 100, 100 and 50.
            batchBlock.Complete();
            await actionBlock.Completion;
        }

        /// <summary>
        /// Cached members of the group who are missing from the fresh list are queued to an
        /// unbounded buffer. An action block with default options removes them one at a time and
        /// raises GroupMemberParted for each.
        /// </summary>
        private async Task CheckMembersParted(IDictionary<UUID, OpenMetaverse.GroupMember> groupMembers,
            KeyValuePair<UUID, string> group,
            CancellationToken cancellationToken)
        {
            var bufferBlock = new BufferBlock<GroupMember>(new GroupingDataflowBlockOptions
            {
                CancellationToken = cancellationToken,
            });
            // The removal is logged before it happens and the event is raised after it, so
            // handlers see the member already gone from the cache.
            var actionBlock = new ActionBlock<GroupMember>(partedMember =>
                {
                    _log.Debug(new LogMessage(Strings.Removed_group_member,
                        $"{partedMember.FirstName} {partedMember.LastName} ({partedMember.Id}) from {partedMember.Group}"));
                    Remove(partedMember);
                    GroupMemberParted?.Invoke(this, new GroupMemberPartedEventArgs(partedMember));
                },
                new ExecutionDataflowBlockOptions
                {
                    CancellationToken = cancellationToken,
                });

            using var _ = bufferBlock.LinkTo(actionBlock, new DataflowLinkOptions
            {
                PropagateCompletion = true,
            });

            // Check for left
            foreach (var groupMember in GetGroupMembers(group.Key))
            {
                // A cached member counts as having left only when their id is missing from the
                // fresh list's keys.
                if (groupMembers.ContainsKey(groupMember.Id)) continue;
                await bufferBlock.SendAsync(groupMember, cancellationToken);
            }

            // Completion passes to the action block, so awaiting it waits until every queued
            // removal has been handled.
            bufferBlock.Complete();
            await actionBlock.Completion;
        }

        private bool Add(GroupMember groupMember)
        {
            return _groupMembers.Add(groupMember);
        }

        private async Task Load(CancellationToken cancellationToken)
        {
            try
            {
                // If cancelled before the lock is taken, the method returns without releasing it,
                // which is correct since the lock was never held.
                await FileLock.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                switch (await Serializer.Deserialize<GroupMembers>(GroupMembers.XmlSerializer,
                            "urn:corrade-groupmembers-schema",
                            Constants.Files.GroupMembersSchema,
                            _cacheFile))
                {
                    // This case applies only when validation reported something. Warnings are
                    // logged as warnings and every other severity as an error.
                    case SerializationSuccess<GroupMembers> success when success.ValidationEventArgs is { } validationEventArgs:
                    {
                        foreach (var validationEventArg in validationEventArgs)
                        {
                            switch (validationEventArg.Severity)
                            {
                                case XmlSeverityType.Warning:
                                    _log.Warn(new LogMessage(Strings.Error_validating_XML, validationEventArg.Message),
                                        validationEventArg.Exception);
                                    break;
                                default:
                                    _log.Error(new LogMessage(Strings.Error_validating_XML, validationEventArg.Message),
                                        validationEventArg.Exception);
                                    break;
                            }
                        }

                        // If there were any schema validation errors, do not add
                        if (validationEventArgs.Any(args => args.Severity == XmlSeverityType.Error)) return;

                        // Reached only when every validation message was a warning, so the loaded
                        // members are still added.
                        _groupMembers.Add(success.Data);
                        break;
                    }
                    // A result with no validation messages is added as it is.
                    case SerializationSuccess<GroupMembers> success:
                        _groupMembers.Add(success.Data);
                        break;
                    case SerializationFailure<GroupMembers> failure:
                        _log.Warn(new LogMessage(Strings.Unable_to_load_cache, _cacheFile, failure.Exception.Message));
                        break;
                }
            }
            catch (Exception e) when (e is DirectoryNotFoundException or FileNotFoundException)
            {
                _log.Info(new LogMessage(Strings.Cache_file_does_not_exist, _cacheFile));
            }
            catch (Exception ex)
            {
                _log.Warn(new LogMessage(Strings.Unable_to_load_cache, _cacheFile, ex.Message));
            }
            finally
            {
                // Also runs when the method returns early after a validation error, so the lock is
                // always released once it has been taken.
                FileLock.Release();
            }
        }

        private async Task Save(CancellationToken cancellationToken)
        {
            try
            {
                await FileLock.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                // An empty cache writes nothing, so a file from an earlier save stays as it was.
                // The return still passes through the finally block and releases the lock.
                if (_groupMembers.Count == 0) return;
                if (!Files.CreatePathTo(_cacheFile, out var exception))
                {
                    _log.Error(
                        new LogMessage(Strings.Could_not_create_path_to_file, _cacheFile,
                            exception.Message), exception);
                    // The throw is caught by the general catch below, which logs the same failure
                    // again as a warning.
                    throw exception!;
                }

                // The save writes the live _groupMembers object, so it captures whatever the
                // collection holds while it is being serialized.
                switch (await Serializer.Serialize(_groupMembers, GroupMembers.XmlSerializer, _cacheFile,
                            cancellationToken))
                {
                    case SerializationSuccess<GroupMembers>:
                        _log.Info(new LogMessage(Strings.Cache_saved, _cacheFile));
                        break;
                    case SerializationFailure<GroupMembers> failure:
                        _log.Warn(new LogMessage(Strings.Unable_to_save_cache, _cacheFile, failure.Exception.Message));
                        break;
                }
            }
            catch (Exception e)
            {
                _log.Warn(new LogMessage(Strings.Unable_to_save_cache, _cacheFile, e.Message));
            }
            finally
            {
                FileLock.Release();
            }
        }
    }

    /// <summary>
    /// Carries the member who was just added to the cache. It is raised by both the public Add path
    /// and the join pass of a sweep.
    /// </summary>
    public class GroupMemberJoinedEventArgs(GroupMember groupMember) : EventArgs
    {
        public readonly GroupMember GroupMember = groupMember;
    }

    /// <summary>
    /// Carries the member who was just removed after being missing from a fresh member list.
    /// </summary>
    public class GroupMemberPartedEventArgs(GroupMember groupMember) : EventArgs
    {
        public readonly GroupMember GroupMember = groupMember;
    }
}
