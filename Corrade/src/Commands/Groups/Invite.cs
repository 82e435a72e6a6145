/*
 * Sends a group invitation only after checking the bot's own membership and powers. ExecuteCommand
 * resolves the group and confirms the bot belongs to it with invite power. It then optionally
 * resolves a role and checks the matching assign power, and resolves the invitee. When the helper
 * reports Second Life it lifts any group ban, and it clears a tracked soft ban before calling the
 * grid's invite. Every failed check throws a CommandException, so no invite goes out unless all
 * earlier checks passed. The configuration reference is refreshed through a PropertyChanged
 * subscription made in the constructor and removed in Dispose.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Serialization;
using Corrade.Tracking;
using OpenMetaverse;
using OpenMetaverse.Types;

// ReSharper disable once CheckNamespace
namespace Corrade.Commands.Groups
{
    public class Invite : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        /// <summary>
        /// Sets no fields and subscribes to nothing; only the other constructor supplies the grid
        /// client, configuration and token that ExecuteCommand relies on.
        /// </summary>
        public Invite()
        {
        }

        public Invite(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Keeps _configuration pointing at whichever configuration object raised the change;
            // Dispose removes this handler again.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name
        {
            get => "invite";
        }

        /// <summary>
        /// Callers need the "group" permission on their configured group to run this command.
        /// </summary>
        public override IEnumerable<string> Permissions => new[] { "group" };

        /// <summary>
        /// Produces no output items, because yield break is its only yield. Results are either the
        /// invite side effect or a thrown CommandException.
        /// </summary>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            // Resolve the group UUID.
            var groupUUID =
                await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
                    _cancellationToken).ConfigureAwait(false);
            // Get the groups
            var (succeeded, currentGroups) = await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout,
                _cancellationToken).ConfigureAwait(false);
            // If we cannot get the current groups throw an error
            if (!succeeded)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            // Check if the agent is in the group
            if (!currentGroups.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            // Check if the agent has invite permissions
            if (
                !await Grid.Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.Invite, millisecondsTimeout,
                        _cancellationToken).ConfigureAwait(false))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }

            // Get the role or set it to the everyone role.
            var roleUUID = UUID.Zero;
            // The role argument may be a role UUID or a role name; a name is resolved within the
            // target group, and an unknown name aborts with RoleNotFound.
            if (args.GetAs("role", out string entityUUID))
            {
                // Try and parse UUID
                var result = UUID.TryParse(entityUUID, out UUID roleUUIDResult);
                if (result)
                {
                    roleUUID = roleUUIDResult;
                }
                else
                {
                    // Try and resolve the role name
                    (bool roleSucceeded, UUID roleUUID) resolveName =
                        await Grid.Resolvers.RoleNameToUUID(_corrade, entityUUID, groupUUID, millisecondsTimeout,
                            _cancellationToken).ConfigureAwait(false);
                    if (!resolveName.roleSucceeded)
                    {
                        throw new CommandException(Error.RoleNotFound);
                    }

                    roleUUID = resolveName.roleUUID;
                }
            }

            // A roleUUID still at UUID.Zero means no role argument was given, so the invite goes
            // out with the zero UUID and no assign-power check is made.
            if (roleUUID != UUID.Zero)
            {
                var (getGroupRolesMemberSucceeded, groupRoleMembers) = await Grid.Services
                    .GetGroupRolesMembers(_corrade, groupUUID,
                        millisecondsTimeout, _cancellationToken).ConfigureAwait(false);
                if (!getGroupRolesMemberSucceeded)
                {
                    throw new CommandException(Error.TimeoutGettingGroupRolesMembers);
                }
                // Gathers the roles the bot itself holds, by keeping only role entries whose
                // member is the bot's own agent ID.
                var groupMembersInRole = new HashSet<UUID>();
                foreach (var (memberRoleUUID, memberUUID) in groupRoleMembers)
                {
                    if (
                        memberUUID == _corrade.Self.AgentID && !groupMembersInRole.Contains(memberRoleUUID))
                    {
                        groupMembersInRole.Add(memberRoleUUID);
                    }
                }

                
                // Check if the agent has assign powers
                if (groupMembersInRole.Contains(roleUUID))
                {
                    // Inviting into a role the bot already holds only needs the limited assign
                    // power. For example, if the bot is in "Officers" and invites someone to
                    // "Officers", AssignMemberLimited suffices.
                    if (
                        !await Grid.Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.AssignMemberLimited,
                                millisecondsTimeout, _cancellationToken)
                            .ConfigureAwait(false))
                    {
                        throw new CommandException(Error.NoGroupPowerForCommand);
                    }
                }
                else
                {
                    // For a role the bot does not hold, the full AssignMember power is required.
                    if (
                        !await Grid.Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.AssignMember,
                                millisecondsTimeout, _cancellationToken)
                            .ConfigureAwait(false))
                    {
                        throw new CommandException(Error.NoGroupPowerForCommand);
                    }
                }
            }

            // Get the target
            var agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken)
                .ConfigureAwait(false);

            // Check if the agent is already a member of the group
            if (args.GetAs("verify", out bool verify) && verify)
            {
                // The membership lookup runs only when verify is present and true; otherwise an
                // existing member still receives an invite.
                if (await Grid.Services.AgentInGroup(_corrade, agentUUID, groupUUID,
                            millisecondsTimeout,
                            _cancellationToken)
                        .ConfigureAwait(false))
                {
                    throw new CommandException(Error.AlreadyInGroup);
                }
            }

            // Ban lists are only consulted when the helper reports a Second Life grid; elsewhere
            // this whole step is skipped.
            if (Grid.Helpers.IsSecondLife(_corrade))
            {
                // Check if the agent is banned from the group

                var (getGroupBansSucceeded, getGroupBans) = await Grid.Services
                    .GetGroupBans(_corrade, groupUUID,
                        millisecondsTimeout, _cancellationToken).ConfigureAwait(false);
                if (!getGroupBansSucceeded)
                {
                    throw new CommandException(Error.CouldNotRetrieveGroupBanList);
                }
                
                // The ban list is keyed by agent UUID, so a key lookup tells whether the invitee
                // is banned.
                var isBanned = getGroupBans.ContainsKey(agentUUID);
                if (isBanned)
                {
                    if (!await Grid.Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.GroupBanAccess,
                                millisecondsTimeout, _cancellationToken)
                            .ConfigureAwait(false))
                    {
                        throw new CommandException(Error.NoGroupPowerForCommand);
                    }

                    // Lift the ban so that the invite can be accepted.
                    var unbanned = new TaskCompletionSource<bool>();
                    // The callback completes the task with the grid's Success flag for the unban
                    // request.
                    _corrade.Groups.RequestBanAction(groupUUID, GroupBanAction.Unban, new[] { agentUUID },
                        (sender, e) => unbanned.TrySetResult(e.Success));
                    // Races the reply against a delay. With a 5000 ms timeout and no reply, the
                    // continuation sets false after 5000 ms. Cancelling the token ends the delay
                    // early, and the continuation still runs and sets false. TrySetResult lets
                    // only the first outcome count.
                    _ = Task.Delay(millisecondsTimeout, _cancellationToken)
                        .ContinueWith(_ => unbanned.TrySetResult(false), CancellationToken.None);
                    if (!await unbanned.Task.ConfigureAwait(false))
                    {
                        throw new CommandException(Error.TimeoutModifyingGroupBanList);
                    }
                }
            }

            // The agent and group UUIDs are combined into one key under which soft bans are
            // tracked.
            var tuple = UUID.Combine(agentUUID, groupUUID);
            if (_corrade.TrackedAssemblies.TryGet(tuple, out GroupSoftBan _))
            {
                // A soft ban blocks the invite unless the caller passes soft as true; in that case
                // the soft ban is dropped first.
                if (!(args.GetAs("soft", out bool gaveSoft) && gaveSoft))
                {
                    throw new CommandException(Error.AgentIsSoftBanned);
                }
                _corrade.TrackedAssemblies.Remove<GroupSoftBan>(tuple);
            }
            // Invite the target
            _corrade.Groups.Invite(groupUUID, new List<UUID> { roleUUID }, agentUUID);

            yield break;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check covers instances built with the parameterless constructor, which
            // never assign _configuration.
            if (!(_configuration is null))
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Swaps in the sender as the current configuration, which assumes that only
            // CorradeConfiguration instances raise this event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
