/*
 * Lists the names of the powers held by one role in a group found among the current groups. The
 * command resolves the target group, confirms membership, resolves the role and fetches the
 * group's roles. It then tests each entry of the power table against that role's power mask and
 * yields the names whose flag is set. Any failed lookup raises a CommandException before anything
 * is yielded.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Groups
{
    public class GetRolePowers : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;

        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetRolePowers()
        {
        }

        /// <summary>
        /// Subscribes to the configuration's PropertyChanged so the cached configuration follows
        /// the instance that raised a change; Dispose removes this handler again.
        /// </summary>
        public GetRolePowers(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Unsubscribing before the base dispose stops the configuration's event from keeping a
        /// reference to this command.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getrolepowers";

        public override IEnumerable<string> Permissions
        {
            get { return new[] { "group" }; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
        {
            var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
            (var getCurrentGroupsSucceeded, var currentGroups) = await global::Corrade.Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
            if (!getCurrentGroupsSucceeded)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            // Membership is checked before the role is resolved, so a group outside the current
            // groups fails with NotInGroup without its roles being requested.
            if (!currentGroups.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            var roleUUID = await Grid.Helpers.ResolveRole(args, _corrade, groupUUID, millisecondsTimeout, _cancellationToken);
            (var getGroupRolesSucceeded, var groupRoles) = await global::Corrade.Grid.Services.GetGroupRoles(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
            if (!getGroupRolesSucceeded)
            {
                throw new CommandException(Error.TimeoutGettingGroupRoles);
            }

            // The role must belong to the fetched set for this group; a role ID from another group
            // ends here with RoleNotFound.
            if (!groupRoles.TryGetValue(roleUUID, out var groupRole))
            {
                throw new CommandException(Error.RoleNotFound);
            }

            // Each pair maps a power name to its flag. If the role's mask has only one entry's bit
            // set, only that entry's name is yielded, and names come out in the table's
            // enumeration order.
            foreach ((var key, var value) in global::Corrade.Constants.Grid.GROUP_POWERS)
            {
                if (!global::Corrade.Helpers.Bits.BitTwiddling.IsMaskFlagSet(groupRole.Powers, value))
                {
                    continue;
                }

                yield return key;
            }
        }

        /// <summary>
        /// Replaces the cached configuration with whichever object raised the event, whatever
        /// property changed.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
