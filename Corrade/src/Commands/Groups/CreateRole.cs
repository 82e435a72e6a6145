/*
 * Implements the "createrole" command, which adds a new role to a group the bot is a member of.
 * ExecuteCommand resolves the target group, confirms membership and the CreateRole power, and
 * fetches the group's existing roles. It then validates the role name, the optional powers, the
 * title and the description, and calls Groups.CreateRole. Every failed check throws a
 * CommandException and nothing is created. The constructor subscribes to configuration changes,
 * and Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Groups
{
    public class CreateRole : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public CreateRole()
        {
        }

        public CreateRole(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Each property change swaps the stored configuration for the sender, so later
            // executions read current settings; Dispose removes this handler.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so the guard lets Dispose
            // run without unsubscribing.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "createrole";

        public override IEnumerable<string> Permissions => ["group"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            UUID groupUUID = await Grid.Helpers.ResolveTargetGroup(
                args, _corrade, group, millisecondsTimeout, _cancellationToken);

            (bool success, IDictionary<UUID, string> result) = await Grid.Services.GetCurrentGroups(
                _corrade, millisecondsTimeout, _cancellationToken);
            // The group map is unusable when the request failed, so this check must come before
            // the membership test.
            if (!success)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            // The bot must be a member of the target group, not merely able to resolve its UUID.
            if (!result.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            // Check that avatar can create the role in the group
            if (!await Grid.Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.CreateRole,
                    millisecondsTimeout, _cancellationToken))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }

            (bool successGroupRolesRequest, IDictionary<UUID, GroupRole> groupRolesResults) =
                await Grid.Services.GetGroupRoles(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);

            if (!successGroupRolesRequest)
            {
                throw new CommandException(Error.TimeoutGettingGroupRoles);
            }

            // Limits are enforced only on Second Life; other grids skip the role count, title and
            // description length checks.
            if (Grid.Helpers.IsSecondLife(_corrade))
            {
                // The count covers the roles already returned, so a group holding 10 roles rejects
                // the 11th.
                switch (groupRolesResults.Count)
                {
                    // The maximum number of roles allowed is 10.
                    case >= 10:
                        throw new CommandException(Error.MaximumNumberOfRolesExceeded);
                }
            }

            if (!args.GetAs("role", out string roleName))
            {
                throw new CommandException(Error.NoRoleNameSpecified);
            }

            // Powers are optional, but supplying them also requires the ChangeActions power in
            // addition to CreateRole.
            if (args.GetAs("powers", out GroupPowers powers) &&
                !await Grid.Services.HaveGroupPowers(_corrade, groupUUID,
                    GroupPowers.ChangeActions, millisecondsTimeout, _cancellationToken))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }

            // Check whether we need to add a title to the role we create.
            if (args.GetAs("title", out string title) && Grid.Helpers.IsSecondLife(_corrade) && title.Length > 20)
            {
                throw new CommandException(Error.TooManyCharactersForGroupTitle);
            }

            // Descriptions are capped at 253 characters on Second Life; a 254-character
            // description throws.
            if (args.GetAs("description", out string description) && Grid.Helpers.IsSecondLife(_corrade) &&
                description.Length > 253)
            {
                throw new CommandException(Error.TooManyCharactersForGroupRoleDescription);
            }

            // The role ID is generated locally with a random UUID rather than assigned from an
            // existing role.
            _corrade.Groups.CreateRole(groupUUID, new GroupRole
            {
                Name = roleName,
                Description = description,
                GroupID = groupUUID,
                ID = UUID.Random(),
                Powers = powers,
                Title = title
            });

            // Success yields no output lines, so callers get an empty result stream.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
