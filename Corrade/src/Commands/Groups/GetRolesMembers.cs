/*
 * Lists the role memberships of a group the bot belongs to, emitting each as three values: role
 * name, agent name and agent UUID. It resolves the target group, confirms membership through the
 * current group list and fetches the role-to-agent pairs. It then resolves each distinct role's
 * name once and each member's name per pair, skipping any pair whose role or agent name could not
 * be resolved. The configuration reference follows PropertyChanged updates until disposal detaches
 * the handler.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Groups
{
    public class GetRolesMembers : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public GetRolesMembers()
        {
        }

        public GetRolesMembers(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribing here pairs with the unsubscription in Dispose, so the handler does not
            // outlive the command.
            _configuration.PropertyChanged += ConfigurationPropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= ConfigurationPropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getrolesmembers";

        public override IEnumerable<string> Permissions => ["group"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
                _cancellationToken);
            var (success, currentGroups) =
                await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
            if (!success)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            // Membership is checked before fetching roles so a group the bot is not in fails with
            // NotInGroup rather than a timeout.
            if (!currentGroups.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            var (getGroupRolesMembersSuccess, rolesMembers) =
                await Grid.Services.GetGroupRolesMembers(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
            if (!getGroupRolesMembersSuccess)
            {
                throw new CommandException(Error.TimeoutGettingGroupRolesMembers);
            }

            // The pairs are enumerated twice, once to collect roles and once to emit rows, so they
            // are materialized once here.
            var rolesMembersArray = rolesMembers as KeyValuePair<UUID, UUID>[] ?? rolesMembers.ToArray();
            var roleNames = new ConcurrentDictionary<UUID, string>();
            // This yields each distinct role UUID once; for pairs (R1,A), (R1,B), (R2,C) only R1
            // and R2 are resolved.
            foreach (var role in rolesMembersArray.GroupBy(role => role.Key)
                         .Select(role => role.FirstOrDefault(key => key.Key.Equals(role.Key))).Select(role => role.Key))
            {
                var (roleSuccess, name) = await Grid.Resolvers.RoleUUIDToName(_corrade, role, groupUUID,
                    millisecondsTimeout, _cancellationToken);
                // An unresolved role is left out of roleNames, which drops all of its pairs at the
                // filter below.
                if (!roleSuccess)
                {
                    continue;
                }

                roleNames.TryAdd(role, name);
            }

            // Filtering on roleNames guarantees the roleNames[role] lookup below cannot miss.
            foreach (var (role, agent) in rolesMembersArray.Where(role => roleNames.ContainsKey(role.Key)))
            {
                var (agentSuccess, name) = await Grid.Resolvers.AgentUUIDToName(_corrade, agent, millisecondsTimeout, _cancellationToken);
                if (!agentSuccess)
                {
                    continue;
                }

                // Values are flattened in a fixed order, so consumers read the output as
                // consecutive triples.
                yield return roleNames[role];
                yield return name;
                yield return agent.ToString();
            }
        }

        private void ConfigurationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender replaces the stored configuration reference.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
