/*
 * Removes each listed avatar from each listed role of a group and streams back the avatar strings
 * it acted on. ExecuteCommand first checks that the bot belongs to the target group and gathers
 * the role UUIDs. It then reads the group's role-member pairs to find the bot's own roles and
 * checks group powers before touching anyone. Avatars come from the "avatars" CSV, either as UUIDs
 * or as full names looked up on the grid, and each one that is a current group member gets one
 * removal per role. The configuration reference is kept current through a PropertyChanged
 * subscription that Dispose removes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Cache;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Services = Corrade.Grid.Services;
using Resolvers = Corrade.Grid.Resolvers;
using GridHelpers = Corrade.Grid.Helpers;
using Logging = Corrade.Logging;

namespace Corrade.Commands.Groups
{
    public class BatchDeleteFromRole : Command
    {
        private readonly CancellationToken _cancellationToken;

        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        private Logging.Log _log;

        /// <summary>
        /// This constructor leaves every field null and subscribes to nothing, which is why Dispose
        /// tests _configuration for null.
        /// </summary>
        public BatchDeleteFromRole()
        {
        }

        public BatchDeleteFromRole(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The subscription ties this instance to the configuration object until Dispose
            // detaches it.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "batchdeletefromrole";

        public override IEnumerable<string> Permissions => new[] { "group" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            var targetGroupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
            (bool running , IDictionary<UUID, string> currentGroups) = await Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
            if (!running)
                throw new CommandException(Error.CouldNotGetCurrentGroups);

            // Membership is checked against the bot's current groups, so a group the bot has not
            // joined fails before any roles are read.
            if (!currentGroups.ContainsKey(targetGroupUUID))
                throw new CommandException(Error.NotInGroup);

            // Get the roles to batch delete.
            HashSet<UUID> roles = new();
            foreach (UUID roleUUID in await Grid.Helpers.ResolveRoles(args, _corrade, targetGroupUUID, millisecondsTimeout, _cancellationToken))
            {
                // UUID.Zero is dropped and the set collapses duplicates, so a role given twice is
                // counted once.
                if (roleUUID != UUID.Zero && !roles.Contains(roleUUID))
                    roles.Add(roleUUID);
            }

            if (!roles.Any())
                throw new CommandException(Error.NoRolesProvided);
            (bool success, IEnumerable<KeyValuePair<UUID, UUID>> rolesMembers) = await Services.GetGroupRolesMembers(_corrade, targetGroupUUID, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.TimeoutGettingGroupRolesMembers);

            var selfRoles = new HashSet<UUID>();
            // Each pair is (role, member); only the bot's own entries are kept, giving the set of
            // roles the bot holds.
            foreach ((var roleUUID, var memberUUID) in rolesMembers)
            {
                if (memberUUID != _corrade.Self.AgentID)
                    continue;
                if (!selfRoles.Contains(roleUUID))
                    selfRoles.Add(roleUUID);
            }

            // Removing members from roles requires the remove-from-roles power, whether or not
            // the bot is in every listed role.
            if (roles.All(roleID => selfRoles.Contains(roleID)))
            {
                bool roleDeleters = await Services.HaveGroupPowers(_corrade, targetGroupUUID, GroupPowers.RemoveMember, millisecondsTimeout, _cancellationToken);
                if (!roleDeleters)
                    throw new CommandException(Error.NoGroupPowerForCommand);
            }
            else
            {
                var roleRemovers = await Services.HaveGroupPowers(_corrade, targetGroupUUID, GroupPowers.RemoveMember, millisecondsTimeout, _cancellationToken);
                if (!roleRemovers)
                    throw new CommandException(Error.NoGroupPowerForCommand);
            }

            // Get all group members
            (success, var cachedMembers) = await Services.GetCachedGroupMembers(_corrade, targetGroupUUID, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.TimeoutGettingGroupMembers);

            // Member IDs go into a set so each avatar check below is a constant-time lookup.
            var groupMembers = new HashSet<UUID>(cachedMembers.Select(member => member.Id));

            if (!args.GetAs("avatars", out CSV avatars))
            {
                // With no avatars argument the loop runs zero times and the command yields nothing
                // after the checks.
                avatars = new();
            }

            //  Get the avatars to remove from the roles.
            HashSet<string> alreadyProcessed = new();
            foreach (string agent in avatars)
            {
                UUID avatarUUID;
                // A string that is not a UUID is treated as a full name; if it cannot be split or
                // resolved, it is skipped without error.
                if (!UUID.TryParse(agent, out avatarUUID))
                {
                    if (!GridHelpers.TryGetFullName(agent, out var fullName))
                        continue;
                    var (areAgentUUIDResolved, agentUUID) = await Resolvers.AgentNameToUUID(_corrade, fullName.Item1, fullName.Item2, millisecondsTimeout, _cancellationToken);
                    if (!areAgentUUIDResolved)
                        continue;
                    avatarUUID = agentUUID;
                }

                // Avatars that are not group members are skipped silently and are not reported.
                if (!groupMembers.Contains(avatarUUID))
                    continue;
                // Requests are sent without waiting for confirmation, one per role per avatar, so
                // two roles and three members send six requests.
                foreach (var roleUUID in roles)
                    _corrade.Groups.RemoveFromRole(targetGroupUUID, roleUUID, avatarUUID);

                // Duplicates are tracked by the raw input string and checked after removal. A
                // repeated string is sent again but reported once, while one avatar given once by
                // name and once by UUID is reported twice.
                if (alreadyProcessed.Contains(agent)) continue;
                alreadyProcessed.Add(agent);
                yield return agent;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender replaces the stored configuration, so later reads see the object that
            // raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
