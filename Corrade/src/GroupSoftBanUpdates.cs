/*
 * Keeps group soft bans in memory keyed by the combined agent and group UUIDs, saves them to an
 * XML state file, and enforces them in the background. The constructor subscribes to configuration
 * changes and starts three concurrent tasks: one loads the saved bans, one drops bans whose expiry
 * time has passed, and one ejects cached group members who match a ban. Add and Remove rewrite the
 * whole state file before they raise CollectionChanged. A single-slot semaphore keeps the load and
 * every save from touching the file at the same time. Dispose cancels a local token source and
 * waits for all three tasks before calling the base class.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Corrade.Constants;
using Corrade.Helpers.Globalization;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;
using Strings = Corrade.Properties.Strings;

namespace Corrade
{
    namespace Tracking
    {
        public class GroupSoftBanUpdates : Tracked, IDisposable
        {
            /// <summary>
            /// One serializer is shared by every instance; it reads and writes the GroupSoftBans
            /// wrapper, whose array holds the individual bans.
            /// </summary>
            private static readonly XmlSerializer GroupSoftBansSerializer =
                new XmlSerializer(
                    typeof(GroupSoftBans));

            private readonly CancellationToken _cancellationToken;
            private readonly Corrade? _corrade;
            private readonly Log _log;

            /// <summary>
            /// The key is UUID.Combine(AgentID, GroupID), so one agent can hold a separate ban in
            /// each group, while a second ban for the same agent and group pair is rejected by
            /// TryAdd.
            /// </summary>
            private readonly ConcurrentDictionary<UUID, GroupSoftBan> _groupSoftBans =
                new ConcurrentDictionary<UUID, GroupSoftBan>();

            private readonly string _stateFile = Files.SoftBansStateFilePath;
            /// <summary>
            /// Initial and maximum count of one, so at most one Load or Save holds the state file
            /// at a time.
            /// </summary>
            private readonly SemaphoreSlim _stateFileLock = new SemaphoreSlim(1, 1);
            private CorradeConfiguration.CorradeConfiguration? _configuration;

            private Task? _ejectTask;
            private Task? _expireBansTask;

            /// <summary>
            /// Cancelled only in Dispose; each background task links it with the outer token, so
            /// either token stops the task.
            /// </summary>
            private CancellationTokenSource? _localCancellationTokenSource;

            private Task? _loadTask;

            public GroupSoftBanUpdates(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
                : base(corrade, configuration, log, cancellationToken)
            {
                _corrade = corrade;
                _configuration = configuration;
                _log = log;
                _cancellationToken = cancellationToken;
                _localCancellationTokenSource = new CancellationTokenSource();
                _configuration.PropertyChanged += Configuration_PropertyChanged;
                // The three tasks start together. The expiry and eject loops each wait one
                // interval before their first pass, and the load usually finishes within that
                // time.
                _loadTask = Load(new[] { _cancellationToken, _localCancellationTokenSource.Token });
                _expireBansTask = ExpireBans(new[] { _cancellationToken, _localCancellationTokenSource.Token });
                _ejectTask = Eject(new[] { _cancellationToken, _localCancellationTokenSource.Token });
            }

            /// <summary>
            /// Unsubscribes first, then cancels the local source so that each loop's Task.Delay
            /// throws and the loop ends. The waits use CancellationToken.None so that waiting is
            /// never cut short.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (_configuration is not null)
                {
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;
                }

                _localCancellationTokenSource?.Cancel();
                if (_loadTask is not null)
                {
                    // Load rethrows after it logs a read failure; the failure is already logged,
                    // so it is caught here and the two loop tasks below are still waited.
                    try
                    {
                        _loadTask.Wait(CancellationToken.None);
                    }
                    catch (AggregateException)
                    {
                    }
                    _loadTask.Dispose();
                    _loadTask = null;
                }
                if (_expireBansTask is not null)
                {
                    // No catch is needed here, because ExpireBans and Eject catch every exception
                    // themselves and their tasks finish without a fault.
                    _expireBansTask.Wait(CancellationToken.None);
                    _expireBansTask.Dispose();
                    _expireBansTask = null;
                }
                if (_ejectTask is not null)
                {
                    _ejectTask.Wait(CancellationToken.None);
                    _ejectTask.Dispose();
                    _ejectTask = null;
                }
                base.Dispose(disposing);
            }

            public override Type Type => typeof(GroupSoftBan);

            /// <summary>
            /// Keeps whatever object raised the change as the current configuration.
            /// </summary>
            private void Configuration_PropertyChanged(object? sender,
                                                       PropertyChangedEventArgs? e) =>
                _configuration =
                    (CorradeConfiguration.CorradeConfiguration?)sender;

            /// <summary>
            /// This method is async void, so callers cannot await the save. A duplicate agent and
            /// group pair returns early, with no save and no event.
            /// </summary>
            public async void Add(GroupSoftBan groupSoftBan)
            {
                if (
                    !_groupSoftBans.TryAdd(UUID.Combine(groupSoftBan.AgentID, groupSoftBan.GroupID),
                        groupSoftBan))
                    return;
                // Save uses the local token. Once Dispose has cancelled it, Save returns without
                // writing, yet the entry stays added and the Add event below is still raised.
                await Save(_localCancellationTokenSource.Token);
                OnCollectionChanged(
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                        groupSoftBan));
            }

            /// <summary>
            /// On each pass it waits groupSoftBanEjectInterval and then checks that the network is
            /// connected and in a region. It filters the group member cache down to members whose
            /// combined key has a ban, runs EjectGroupMember for all of them at once and awaits
            /// them together. Cancellation ends the loop quietly. Any other exception is logged and
            /// ends the loop for good.
            /// </summary>
            private async Task Eject(CancellationToken[] cancellationTokens)
            {
                try
                {
                    using (var cancellationTokenSource =
                           CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens))
                    {
                        CancellationToken cancellationToken = cancellationTokenSource.Token;
                        do
                        {
                            await Task.Delay(Constants.Corrade.groupSoftBanEjectInterval,
                                cancellationToken);
                            // The network is read once into a local for the null and connection
                            // checks. CurrentSim is then read through _corrade.Network.
                            var network = _corrade.Network;
                            if (network is not null && network.Connected && _corrade.Network.CurrentSim is not null)
                            {
                                await Task.WhenAll(_corrade.GroupMemberCache.GetAll().Where(member =>
                                                                                           _groupSoftBans
                                                                                               .ContainsKey(
                                                                                                   UUID.Combine(
                                                                                                       member.Id,
                                                                                                       member
                                                                                                           .GroupId)))
                                                          .Select(member => EjectGroupMember(
                                                              member.Id, member.GroupId, cancellationToken)));
                            }
                        } while (!cancellationToken.IsCancellationRequested);
                    }
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    _log.Error(
                        new LogMessage(Strings.Group_soft_ban_eject_thread_failure,
                            ex.Message),ex);
                }
            }

            /// <summary>
            /// Each refusal is logged and returns without throwing, so one failed member does not
            /// stop the others in the Task.WhenAll. The steps run in this order: fetch the role and
            /// member pairs (Key is a role, Value is an agent), check powers, fetch the group and
            /// skip owners, then eject.
            /// </summary>
            private async Task EjectGroupMember(UUID agentUUID, UUID groupUUID, CancellationToken cancellationToken)
            {
                var (succeeded, rolesMembersEnumeration) = await Grid.Services.GetGroupRolesMembers(_corrade,
                    groupUUID,
                    Constants.Corrade.servicesTimeout, cancellationToken);
                if (!succeeded)
                {
                    _log.Error(
                        new LogMessage(Strings.Unable_to_enforce_softban,
                            Strings.timeout_getting_group_role_members));
                    return;
                }
                // The sequence is made into an array once, because it is scanned twice: for the
                // role check and for the owner check.
                var rolesMembersEnumerated = rolesMembersEnumeration as KeyValuePair<UUID, UUID>[] ?? rolesMembersEnumeration.ToArray();
                // HaveGroupPowers is queried only when the agent holds a role other than
                // UUID.Zero. For example, pairs {(Zero, A), (R1, A)} for agent A require
                // RemoveMember, while {(Zero, A)} alone skips the power check.
                if (rolesMembersEnumerated.Where(roleMember => roleMember.Value.Equals(agentUUID))
                        .Any(roleMember => !roleMember.Key.Equals(UUID.Zero)) &&
                    !await Grid.Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.RemoveMember,
                        Constants.Corrade.servicesTimeout, cancellationToken))
                {
                    _log.Warn(new LogMessage(Strings.Unable_to_enforce_softban,
                        Strings.eject_needs_demote));
                    return;
                }
                var (groupRequest, group) = await Grid.Services.RequestGroup(_corrade, groupUUID,
                    Constants.Corrade.servicesTimeout, cancellationToken);
                if (!groupRequest)
                {
                    _log.Warn(new LogMessage(Strings.Unable_to_enforce_softban,
                        Strings.group_not_found));
                    return;
                }
                // Compares every pair's role with the group's OwnerRole. Any owner-role pair for
                // this agent blocks the eject.
                if (rolesMembersEnumerated.Any(roleMember => roleMember.Key.Equals(group!.OwnerRole) && roleMember.Value.Equals(agentUUID)))
                {
                    _log.Warn(new LogMessage(Strings.Unable_to_enforce_softban,
                        Strings.cannot_eject_owners));
                    return;
                }
                if (!await Grid.Services.EjectGroupMember(_corrade, groupUUID, agentUUID,
                        Constants.Corrade.servicesTimeout, cancellationToken))
                {
                    _log.Warn(new LogMessage(Strings.Unable_to_enforce_softban,
                        Strings.could_not_eject_agent));
                }
            }

            /// <summary>
            /// On each pass it waits groupSoftBanExpireInterval and compares the current UTC time
            /// with every ban's ExpireTime. Only a ban strictly past its time is removed: a ban
            /// expiring at 12:00:00 is kept at exactly 12:00:00 and dropped at 12:00:01. This path
            /// raises Remove events but does not call Save, so the file keeps expired entries until
            /// the next Add or Remove rewrites it.
            /// </summary>
            private async Task ExpireBans(CancellationToken[] cancellationTokens)
            {
                try
                {
                    using (var cancellationTokenSource =
                           CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens))
                    {
                        CancellationToken cancellationToken = cancellationTokenSource.Token;
                        do
                        {
                            await Task.Delay(Constants.Corrade.groupSoftBanExpireInterval,
                                cancellationToken);
                            // Values is a snapshot, so removing entries during the loop is
                            // allowed. TryRemove also guards against a concurrent Remove having
                            // taken the entry first, so each ban raises only one Remove event.
                            if (_groupSoftBans.Any())
                                foreach (var groupSoftBan in _groupSoftBans.Values)
                                    if ((DateTime.Now.ToUTC().CompareTo(groupSoftBan.ExpireTime) > 0) &&
                                        _groupSoftBans.TryRemove(
                                            UUID.Combine(groupSoftBan.AgentID, groupSoftBan.GroupID), out _))
                                        OnCollectionChanged(
                                            new NotifyCollectionChangedEventArgs(
                                                NotifyCollectionChangedAction.Remove,
                                                groupSoftBan));
                        } while (!cancellationToken.IsCancellationRequested);
                    }
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    _log.Error(new LogMessage(Strings.Group_soft_ban_expiration_thread_failure, ex.Message),
                        ex);
                }
            }

            /// <summary>
            /// Creates the state file's directory when the file is missing, and returns when there
            /// is no file to read. Cancellation while waiting for the semaphore also returns
            /// quietly.
            /// </summary>
            private async Task Load(CancellationToken[] cancellationTokens)
            {
                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens);
                var cancellationToken = cancellationTokenSource.Token;
                var stateFile = new FileInfo(_stateFile);
                if (!stateFile.Exists)
                {
                    // CreateDirectory does nothing when the directory already exists.
                    Directory.CreateDirectory(stateFile.Directory!.FullName);
                }
                if (!File.Exists(_stateFile))
                    return;
                try
                {
                    await _stateFileLock.WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                try
                {
                    using (var stateFileStream = new StreamReader(_stateFile))
                    {
                        var groupSoftBans =
                            (GroupSoftBans)GroupSoftBansSerializer.Deserialize(stateFileStream);
                        // This return sits inside the try, so the finally block still releases the
                        // semaphore.
                        if (groupSoftBans == null)
                            return;
                        // TryAdd keeps the first entry for each agent and group pair, so
                        // duplicates in the file, or bans added before the load finishes, win over
                        // later ones. Loaded bans raise no CollectionChanged events.
                        foreach (var groupSoftBan in groupSoftBans.GroupSoftBan)
                            _groupSoftBans.TryAdd(UUID.Combine(groupSoftBan.AgentID, groupSoftBan.GroupID),
                                groupSoftBan);
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn(
                        new LogMessage(Strings.Unable_to_read_group_soft_bans_state_file,
                            _stateFile, ex.Message));
                    throw;
                }
                finally
                {
                    _stateFileLock.Release();
                }
            }

            /// <summary>
            /// Overwrites the file with a snapshot array of all current bans. A write failure is
            /// logged and not rethrown. Cancellation while waiting for the semaphore returns
            /// without writing.
            /// </summary>
            private async Task Save(CancellationToken cancellationToken)
            {
                try
                {
                    await _stateFileLock.WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                try
                {
                    await using (var stateFileStream = new StreamWriter(_stateFile))
                    {
                        GroupSoftBansSerializer.Serialize(stateFileStream,
                            new GroupSoftBans { GroupSoftBan = _groupSoftBans.Values.ToArray() });
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(new LogMessage("{0}: {1}", _stateFile, ex.Message), ex);
                }
                finally
                {
                    _stateFileLock.Release();
                }
            }

            /// <summary>
            /// Declared with new to hide the base method, so it raises this class's overriding
            /// CollectionChanged event.
            /// </summary>
            private new void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
            {
                CollectionChanged?.Invoke(this, args);
            }

            /// <summary>
            /// An argument that is not a GroupSoftBan reaches Add as null.
            /// </summary>
            public override void Add<T>(T tracked) => Add(tracked as GroupSoftBan);

            public override event NotifyCollectionChangedEventHandler? CollectionChanged;

            /// <summary>
            /// Empties memory only: there is no save and no CollectionChanged event.
            /// </summary>
            public override void Clear()
            {
                _groupSoftBans.Clear();
            }

            /// <summary>
            /// ID must be the combined agent and group key. The method returns true whenever the
            /// key exists, even if the cast to T yields null.
            /// </summary>
            public override bool TryGet<T>(UUID ID, out T item)
            {
                if (_groupSoftBans.TryGetValue(ID, out var entry))
                {
                    item = entry as T;
                    return true;
                }
                item = default;
                return false;
            }

            /// <summary>
            /// The key is the combined UUID. Unlike Add, the save here uses the outer token, then
            /// the Remove event is raised with the stored ban.
            /// </summary>
            public override async void Remove<T>(UUID tracked)
            {
                if (!_groupSoftBans.TryRemove(tracked, out var store)) return;
                await Save(_cancellationToken);
                OnCollectionChanged(
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, store));
            }

            /// <summary>
            /// Enumerates a snapshot of the values, so later changes do not affect an enumeration
            /// already under way.
            /// </summary>
            public override IEnumerator GetEnumerator()
            {
                return _groupSoftBans.Values.GetEnumerator();
            }
        }
    }
}
