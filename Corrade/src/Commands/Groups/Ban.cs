/*
 * Bans, unbans or lists banned avatars in a group that the bot belongs to. ExecuteCommand resolves
 * the target group, checks membership and the ban, remove-member and eject powers, then routes on
 * the "action" input to BanAgent, UnbanAgent or RetrieveGroupBanList and yields the one CSV that
 * the branch returns. Banning and unbanning send a single ban-action request for all resolved
 * agents and wait on a TaskCompletionSource that is completed by the grid reply or by a delay. A
 * soft ban also stores GroupSoftBan records keyed by agent and group, which a soft unban removes.
 * The eject option passes the newly banned agents to EjectAgents and merges its rejects into the
 * result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Helpers.Globalization;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Groups
{
    /// <summary>
    /// The constructor sets up the command's state, and Dispose tears it down. ExecuteCommand is
    /// the only entry point, and the private methods below run only through it.
    /// </summary>
    public class Ban : Command
    {
        #region Plumbing

        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Not readonly, because the PropertyChanged handler swaps in the sender whenever the
        /// configuration raises a change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private global::Corrade.Logging.Log _log;

        /// <summary>
        /// This constructor leaves every field at its default, including a null _configuration, and
        /// Dispose allows for that.
        /// </summary>
        public Ban() { }

        public Ban(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, global::Corrade.Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // This subscription is paired with the unsubscribe in Dispose, so a disposed command
            // no longer receives configuration changes.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check covers instances built with the parameterless constructor, which
            // never subscribed.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "ban";

        public override IEnumerable<string> Permissions => ["group"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // The group is taken from the command input when one is given there; otherwise it
            // comes from the calling configuration group.
            var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
                _cancellationToken);

            var (success, currentGroups) = await _corrade.GetCurrentGroups(millisecondsTimeout, _cancellationToken);

            if (!success)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            // Membership is checked before powers, so a caller outside the group gets NotInGroup
            // rather than a powers error.
            if (!currentGroups.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            // The three powers are ORed into one mask and checked in a single call, before any
            // action is looked at, so even "list" needs them.
            if (!await _corrade.HaveGroupPowers(groupUUID,
                    GroupPowers.GroupBanAccess | GroupPowers.RemoveMember | GroupPowers.Eject,
                    millisecondsTimeout,
                    _cancellationToken))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }

            // If "action" is absent, action stays null, matches no string case and falls to the
            // UnknownAction throw.
            args.GetAs("action", out string action);
            // Each branch produces a CSV that is cast to string, so the command yields exactly one
            // result.
            yield return (string)(action switch
            {
                "ban" => await BanAgent(args, groupUUID, millisecondsTimeout),
                "unban" => await UnbanAgent(args, groupUUID, millisecondsTimeout),
                "list" => await RetrieveGroupBanList(groupUUID, millisecondsTimeout),
                _ => throw new CommandException(Error.UnknownAction)
            });
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Replacing the reference makes later reads of _configuration see the object that
            // raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        #endregion

        /// <summary>
        /// Bans the resolved agents that are not already banned and optionally records soft bans
        /// and ejects them. Returns the inputs that were rejected during resolution or ejection.
        /// </summary>
        private async Task<CSV> BanAgent(ScriptInput args, UUID groupUUID, int millisecondsTimeout)
        {
            // The avatars as given, kept since the resolver takes them from the input: soft-ban
            // notes and times follow their order.
            args.TryGetValue("avatars", out var avatars);
            // Each resolved agent carries its UUID, names and the original input text. That input
            // text is what soft-ban lookups and ejection rejects use.
            var (resolved, rejected) =
                await Grid.Helpers.ResolveAvatarList(args, _corrade, millisecondsTimeout, _cancellationToken);

            // When nothing resolves, the command throws before any grid request is sent.
            if (!resolved.Any())
            {
                throw new CommandException(Error.NoAvatarsToBanOrUnban);
            }

            (bool success, ConcurrentDictionary<UUID, DateTime> bans) = await _corrade.GetGroupBans(
                groupUUID,
                millisecondsTimeout, _cancellationToken);

            if (!success)
            {
                throw new CommandException(Error.CouldNotRetrieveGroupBanList);
            }

            // Filter out bans that are already in place.
            var agentsToBan = new List<ResolvedAgent>(resolved.Where(agent => !bans.ContainsKey(agent.AgentID)));

            // Both the grid callback and the timeout continuation complete this source.
            // TrySetResult lets whichever comes second do nothing.
            var taskCompletionSource = new TaskCompletionSource<bool>();

            // Ban resolved agents.
            string banError = string.Empty;
            // All agent IDs go out in one request. The callback keeps the grid's error text so it
            // can be reported with a failure.
            _corrade.Groups.RequestBanAction(
                groupUUID,
                GroupBanAction.Ban,
                [.. agentsToBan.Select(agent => agent.AgentID)],
                (_, e) =>
                {
                    banError = e.Error;
                    taskCompletionSource.TrySetResult(e.Success);
                });

            // Add a timeout task using the millisecondsTimeout
            _ = Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => taskCompletionSource.TrySetResult(false),
                    CancellationToken.None);

            // The first completer decides the result. With a 5000 ms timeout and a reply after 2
            // s, the reply's value is used and the later TrySetResult(false) is ignored.
            // Cancelling the token also ends the delay early, and the continuation still sets
            // false.
            bool success2 = await taskCompletionSource.Task;

            // A false result means either a refused request or a timeout. In the timeout case
            // banError is still empty.
            if (!success2)
            {
                throw new CommandException(Error.TimeoutModifyingGroupBanList, banError);
            }

            // The group name is looked up only because the soft-ban record stores it.
            var (success3, groupName) = await _corrade.GroupUUIDToName(groupUUID, millisecondsTimeout, _cancellationToken);
            if (!success3)
            {
                throw new CommandException(Error.GroupNotFound);
            }

            // if soft ban, add users to the tracked list
            if (args.GetAs("soft", out bool softBan) && softBan)
            {
                // A missing note list becomes an empty CSV, so no avatar gets a note.
                if (!args.GetAs("note", out CSV notes))
                {
                    notes = new CSV();
                }
                // A missing time list becomes an empty CSV, so every soft ban falls back to no
                // expiry.
                if (!args.GetAs("time", out CSV times))
                {
                    times = new CSV();
                }
                var notesList = notes.ToList();
                var timesList = times.ToList();
                // The raw avatars value is handled either as a string array or as a single CSV
                // string, then listed so positions can be looked up.
                var avatarsList = ((IEnumerable<string>)(avatars as string[]) ?? new CSV((string)avatars)).ToList();

                // Notes and times are matched by position: the note and time at an avatar's place
                // in the avatars list belong to that avatar. Missing entries fall back to no note
                // and no expiry.
                Parallel.For(0, agentsToBan.Count, i =>
                {
                    // This is the avatar's place in the original input. For example, with avatars
                    // "A,B" and times "60000", A (position 0) expires one minute from now, while B
                    // (position 1) has no time entry and gets DateTime.MaxValue.
                    var position = avatarsList.IndexOf(agentsToBan[i].Input);
                    var time = position < timesList.Count ? timesList[position] : null;
                    // The ID combines agent and group, so each agent has at most one record per
                    // group. Banning again reuses and updates an existing record.
                    var trackId = UUID.Combine(agentsToBan[i].AgentID, groupUUID);

                    if (!_corrade.TrackedAssemblies.TryGet<global::Corrade.Tracking.GroupSoftBan>(trackId, out var softban))
                    {
                        softban = new global::Corrade.Tracking.GroupSoftBan();
                    }

                    softban.AgentID = agentsToBan[i].AgentID;
                    // The time is read as milliseconds from now in UTC. A missing or unparsable
                    // value leaves the ban with no expiry.
                    softban.ExpireTime = ulong.TryParse(time, System.Globalization.NumberStyles.Float, Utils.EnUsCulture,
                        out var milliSeconds)
                        ? DateTime.Now.ToUTC().Add(TimeSpan.FromMilliseconds(milliSeconds))
                        : DateTime.MaxValue;
                    softban.FirstName = agentsToBan[i].FirstName;
                    softban.LastName = agentsToBan[i].LastName;
                    if (position < notesList.Count)
                    {
                        softban.Note = notesList[position];
                    }
                    softban.Group = groupName;
                    softban.GroupID = groupUUID;
                    // The renewal time is set to now on every ban, including when an existing
                    // record is updated.
                    softban.RenewalTime = DateTime.Now.ToUTC();
                    _corrade.TrackedAssemblies.Add(softban);
                });
            }

            // Only agents newly banned in this call are ejected, because agentsToBan excludes
            // anyone who was already on the ban list.
            if (args.GetAs("eject", out bool eject) && eject)
            {
                var ejectRejected =
                    (await EjectAgents(groupUUID, agentsToBan, millisecondsTimeout));

                foreach (string data in ejectRejected)
                {
                    // This check keeps an input that failed both resolution and ejection from
                    // appearing twice in the result.
                    if (!rejected.Contains(data))
                    {
                        rejected.Add(data);
                    }
                }
            }

            // An empty CSV means every given avatar was resolved and, if asked, ejected.
            return new CSV(rejected);
        }

        /// <summary>
        /// Removes each agent from its roles and ejects it from the group. Non-members, owner-role
        /// holders, everyone-role-only members and failed ejections are returned as rejected
        /// inputs.
        /// </summary>
        private async Task<CSV> EjectAgents(UUID groupUUID, List<ResolvedAgent> agentsToBan, int millisecondsTimeout)
        {
            (bool success, Group group) = await _corrade.RequestGroup(
                groupUUID,
                millisecondsTimeout, _cancellationToken);
            if (!success)
            {
                throw new CommandException(Error.GroupNotFound);
            }

            // RemoveMember is checked again here because ejection depends on it on its own.
            if (!await _corrade.HaveGroupPowers(
                    groupUUID,
                    GroupPowers.RemoveMember,
                    millisecondsTimeout, _cancellationToken))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }

            (bool csuccess, var members) =
                await _corrade.GetCachedGroupMembers(groupUUID, millisecondsTimeout, _cancellationToken);
            if (!csuccess)
            {
                throw new CommandException(Error.TimeoutGettingGroupMembers);
            }

            // The set gives constant-time membership tests across the loop below.
            var memberSet = new HashSet<UUID>(members.Select(member => member.Id));

            (bool success2, var rolesMembers) =
                await _corrade.GetGroupRolesMembers(
                    groupUUID,
                    millisecondsTimeout, _cancellationToken);
            if (!success2)
            {
                throw new CommandException(Error.TimeoutGettingGroupRolesMembers);
            }

            // The pairs are materialized once because each agent scans them several times.
            var rolesMembersEnumeration = rolesMembers as KeyValuePair<UUID, UUID>[] ?? rolesMembers.ToArray();

            // Check existence of provided agents and record their UUIDs.
            var rejected = new HashSet<string>();

            foreach (var agent in agentsToBan)
            {
                // An agent that is not in the cached member list is rejected and not touched
                // further.
                if (!memberSet.Contains(agent.AgentID))
                {
                    if (!rejected.Contains(agent.Input))
                    {
                        rejected.Add(agent.Input);
                    }
                    continue;
                }

                // Members of the group's owner role are never ejected.
                if (rolesMembersEnumeration.Any(roleMember =>
                        roleMember.Key.Equals(group.OwnerRole) && roleMember.Value.Equals(agent.AgentID)))
                {
                    if (!rejected.Contains(agent.Input))
                    {
                        rejected.Add(agent.Input);
                    }
                    continue;
                }
                // Reject the provided agent if he only holds the everyone role.
                if (rolesMembersEnumeration.Where(roleMember => roleMember.Value.Equals(agent.AgentID))
                        .All(roleMember =>
                            roleMember.Key.Equals(UUID.Zero)))
                {
                    // All() is true on an empty sequence, so a member with no role entries at all
                    // is rejected here too, along with those who hold only UUID.Zero.
                    if (!rejected.Contains(agent.Input))
                    {
                        rejected.Add(agent.Input);
                    }
                    continue;
                }

                // If not then kick the agent from all roles than eject him.

                // Remove agent from all the roles.
                foreach (var role in rolesMembersEnumeration.Where(roleMember =>
                             roleMember.Value.Equals(agent.AgentID)))
                {
                    // Remove member from all the roles.
                    _corrade.Groups.RemoveFromRole(
                        groupUUID,
                        role.Key,
                        agent.AgentID);
                }

                // Eject agent.
                if (!await _corrade.EjectGroupMember(
                        groupUUID, agent.AgentID,
                        millisecondsTimeout, _cancellationToken))
                {
                    // A failed ejection still leaves the agent removed from its roles. Only its
                    // input is reported.
                    if (!rejected.Contains(agent.Input))
                    {
                        rejected.Add(agent.Input);
                    }
                }
            }

            // The result is built from a set, so each rejected input appears once.
            return new CSV(rejected);
        }

        /// <summary>
        /// Unbans resolved agents that are on the current ban list. A soft unban also deletes their
        /// tracked soft-ban records.
        /// </summary>
        private async Task<CSV> UnbanAgent(ScriptInput args, UUID groupUUID, int millisecondsTimeout)
        {
            // filter out agents
            (List<ResolvedAgent> resolved, HashSet<string> rejected) = await Grid.Helpers.ResolveAvatarList(args,
                _corrade, millisecondsTimeout, _cancellationToken);

            // As in BanAgent, an empty resolution throws before the ban list is fetched.
            if (!resolved.Any())
            {
                throw new CommandException(Error.NoAvatarsToBanOrUnban);
            }

            (bool success, ConcurrentDictionary<UUID, DateTime> bans) = await _corrade.GetGroupBans(
                groupUUID,
                millisecondsTimeout, _cancellationToken);

            if (!success)
            {
                throw new CommandException(Error.CouldNotRetrieveGroupBanList);
            }

            // Keep only agents that are currently banned.
            var agentsToUnban = new List<ResolvedAgent>(resolved.Where(agent => bans.ContainsKey(agent.AgentID)));

            // This uses the same single-completion pattern as BanAgent: the grid reply and the
            // delay race, and the first result counts.
            var taskCompletionSource = new TaskCompletionSource<bool>();

            // Unban resolved agents.
            string unbanError = string.Empty;
            _corrade.Groups.RequestBanAction(
                groupUUID,
                GroupBanAction.Unban,
                [.. agentsToUnban.Select(agent => agent.AgentID)],
                (_, e) =>
                {
                    unbanError = e.Error;
                    taskCompletionSource.TrySetResult(e.Success);
                });

            // Add a timeout task using the millisecondsTimeout
            _ = Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => taskCompletionSource.TrySetResult(false),
                    CancellationToken.None);

            // False here covers both a refused unban and a timeout, and unbanError is empty on
            // timeout.
            bool success2 = await taskCompletionSource.Task;
            if (!success2)
            {
                throw new CommandException(Error.TimeoutModifyingGroupBanList, unbanError);
            }
            // if soft ban, remove users
            if (!(args.GetAs("soft", out bool softBan) && softBan))
            {
                // A hard unban leaves any tracked soft-ban records in place.
                return new CSV(rejected);
            }

            // Track IDs are rebuilt exactly as BanAgent built them, so each record matches its
            // agent and group.
            foreach (var trackId in agentsToUnban.Select(agent => UUID.Combine(agent.AgentID, groupUUID)))
            {
                // Agents without a tracked record are skipped.
                if (_corrade.TrackedAssemblies.TryGet<global::Corrade.Tracking.GroupSoftBan>(trackId, out _))
                {
                    _corrade.TrackedAssemblies.Remove<global::Corrade.Tracking.GroupSoftBan>(trackId);
                }
            }

            return new CSV(rejected);
        }

        /// <summary>
        /// Lists every ban in the group as flat CSV triples of name, UUID and ban time.
        /// </summary>
        private async Task<CSV> RetrieveGroupBanList(UUID groupUUID, int millisecondsTimeout)
        {
            (bool success, ConcurrentDictionary<UUID, DateTime> bans) = await _corrade.GetGroupBans(
                groupUUID,
                millisecondsTimeout, _cancellationToken);

            if (!success)
            {
                throw new CommandException(Error.CouldNotRetrieveGroupBanList);
            }

            var csv = new List<string>();
            // Each ban adds three entries, so two bans give a six-entry CSV: name, UUID and time
            // for the first ban, then for the second.
            foreach (var agent in bans)
            {
                bool success2;
                string agentName;
                (success2, agentName) = await _corrade.AgentUUIDToName(agent.Key,
                    millisecondsTimeout, _cancellationToken);
                if (!success2)
                {
                    // A single name that cannot be resolved aborts the whole listing, with no
                    // partial result.
                    throw new CommandException(Error.AgentNotFound);
                }
                csv.Add(agentName);
                csv.Add((string)agent.Key);
                // The stored time is printed as day-month-year with a 24-hour clock, without any
                // time-zone conversion.
                csv.Add(agent.Value.ToString("dd-MM-yyyy HH:mm:ss"));
            }

            return new CSV(csv);
        }
    }
}
