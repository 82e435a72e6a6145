/*
 * Handles the "getrolemembers" command. It resolves a target group and role from the script input
 * and checks that the current agent belongs to that group. It then fetches the group's
 * role-membership pairs and streams back the name and UUID of each member holding the requested
 * role. Each failed lookup ends the command with its own error. The configuration reference is
 * kept current through a property-changed subscription that Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using NucleusConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Groups
{
    public class GetRoleMembers : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetRoleMembers()
        {
        }

        public GetRoleMembers(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) :
            base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor never sets _configuration, so it may be null here and
            // there is no subscription to remove.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getrolemembers";

        public override IEnumerable<string> Permissions => new[] {"group"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            var groupUUID =
                await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
            var (successfulGroupsGetCurrentGroups, groups) =
                await Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
            if (!successfulGroupsGetCurrentGroups)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            // Membership is checked before the role is resolved, so a group the agent is not in
            // fails with NotInGroup rather than a role error.
            if (!groups.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            var roleUUID = await Grid.Helpers.ResolveRole(args, _corrade, groupUUID, millisecondsTimeout, _cancellationToken);
            var (successfulGroupGetRoleMembers, groupMembers) = await Services.GetGroupRolesMembers(_corrade, groupUUID,
                millisecondsTimeout, _cancellationToken);
            if (!successfulGroupGetRoleMembers)
            {
                throw new CommandException(Error.TimeoutGettingGroupRolesMembers);
            }

            // Each entry pairs a role UUID with an agent UUID and covers every role in the group.
            // An agent holding two roles appears twice, once per role, so the filter below keeps
            // only pairs for the requested role.
            foreach (var member in groupMembers)
            {
                var (roleUUIDKey, agentUUID) = member;
                if (!roleUUIDKey.Equals(roleUUID)) continue;
                var (successAgentNameResolution, agentName) =
                    await Resolvers.AgentUUIDToName(_corrade, agentUUID, millisecondsTimeout, _cancellationToken);
                // An agent whose name cannot be resolved is dropped entirely, not returned by UUID
                // alone.
                if (!successAgentNameResolution) continue;
                // Output alternates name then UUID per member, so two matching members yield four
                // strings.
                yield return agentName;
                yield return agentUUID.ToString();
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Replaces the stored reference with the sender object that raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
