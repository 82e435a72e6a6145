/*
 * Implements the "batcheject" group command, which removes a comma-separated list of avatars from
 * a group and streams back each one that was ejected. It first resolves the target group and
 * confirms that the bot belongs to it. It then checks that the bot holds the Eject power, plus the
 * RemoveMember power when demotion is asked for. Next it loads role assignments and the cached
 * member list once, and tests every avatar against those snapshots. Each entry is a UUID or a full
 * name resolved to one. The configuration field is replaced on each PropertyChanged event, and
 * Dispose detaches that handler.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Cache;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Groups
{
    public class BatchEject : Command
    {
        public BatchEject()
        {
        }

        public BatchEject(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Keeps _configuration pointing at whichever configuration object last raised a
            // change; Dispose must unsubscribe so the command is not kept alive by the event.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "batcheject";
        public override IEnumerable<string> Permissions => ["group"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
                _cancellationToken);

            var (succeeded, currentGroups) =
                await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
            if (!succeeded)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            if (!currentGroups.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            var (result, requestGroup) = await Grid.Services.RequestGroup(_corrade, groupUUID, millisecondsTimeout,
                _cancellationToken);
            if (!result)
            {
                throw new CommandException(Error.GroupNotFound);
            }

            if (!await Grid.Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.Eject,
                    millisecondsTimeout, _cancellationToken))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }

            // If "demote" is absent or unparsable, demote stays false, and this flag also decides
            // later whether role-holding members are skipped.
            if ((args.GetAs("demote", out bool demote) && demote)
                && !await Grid.Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.RemoveMember,
                    millisecondsTimeout, _cancellationToken))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }

            var (succeeded1, rolesMembers) =
                await Grid.Services.GetGroupRolesMembers(_corrade, groupUUID, millisecondsTimeout,
                    _cancellationToken);
            if (!succeeded1)
            {
                throw new CommandException(Error.TimeoutGettingGroupRolesMembers);
            }

            // Materialised once because it is enumerated several times per avatar in the skip test
            // and the role-removal loop.
            var groupRolesMembers = rolesMembers as KeyValuePair<UUID, UUID>[] ?? rolesMembers.ToArray();
            // Checked only after the group lookups, so a missing list still costs those grid
            // requests before failing.
            if (!args.GetAs("avatars", out string avatarsList))
            {
                throw new CommandException(Error.NoAvatarsProvided);
            }

            var (succeeded2, cachedGroupMembers) =
                await Grid.Services.GetCachedGroupMembers(_corrade, groupUUID, millisecondsTimeout,
                    _cancellationToken);
            if (!succeeded2)
                throw new CommandException(Error.TimeoutGettingGroupMembers);

            // A HashSet gives constant-time membership tests; it is a snapshot and is not updated
            // as avatars are ejected.
            var groupMembers =
                new HashSet<UUID>(cachedGroupMembers.Select(member => member.Id));
            var ejected = new HashSet<string>();
            // Empty CSV fields are dropped; names that cannot be split into first and last, or
            // that fail to resolve, are skipped silently rather than failing the batch.
            foreach (var avatar in new CSV(avatarsList).Where(avatar => !string.IsNullOrEmpty(avatar)))
            {
                if (!UUID.TryParse(avatar, out var agentUUID))
                {
                    if (!Grid.Helpers.TryGetFullName(avatar, out var fullName))
                        continue;
                    var (success, agentUUID0) = await Grid.Resolvers.AgentNameToUUID(
                        _corrade,
                        fullName.Item1, fullName.Item2, millisecondsTimeout, _cancellationToken);
                    if (!success)
                        continue;
                    agentUUID = agentUUID0;
                }

                // If the agent is not a member of the group or is among the owners, then skip.
                if (!groupMembers.Contains(agentUUID) ||
                    groupRolesMembers.Any(roleMember =>
                        roleMember.Key == requestGroup.OwnerRole && roleMember.Value == agentUUID) ||
                    (!demote && !groupRolesMembers.Where(roleMember => roleMember.Value == agentUUID).All(
                         roleMember => roleMember.Key == UUID.Zero)))
                    continue;

                // Deprive the agent of roles before ejecting.
                foreach (var (role, _) in groupRolesMembers.Where(o => o.Value == agentUUID))
                    _corrade.Groups.RemoveFromRole(groupUUID, role, agentUUID);

                // Owners are never ejected; without demote, anyone holding a role other than
                // UUID.Zero is skipped. For example, an agent in roles {Zero, R1} is skipped when
                // demote is false, and is removed from both roles and then ejected when it is
                // true.
                if (!await Grid.Services.EjectGroupMember(_corrade, groupUUID, agentUUID, millisecondsTimeout,
                        _cancellationToken))
                    continue;

                // Only add each avatar once.
                if (ejected.Contains(avatar))
                    continue;

                // Deduplication keys on the input text, so a UUID and a name for the same agent
                // are separate entries.
                ejected.Add(avatar);
                yield return avatar;
            }
        }

        /// <summary>
        /// Replaces the reference with the sender, so every change event must come from a
        /// CorradeConfiguration or the cast throws.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
