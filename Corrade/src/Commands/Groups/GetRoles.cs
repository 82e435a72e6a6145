/*
 * Lists every role of a group found among the current groups. The command resolves the target
 * group, checks membership, fetches the group's roles and streams four strings per role. A failed
 * group lookup, missing membership or failed role fetch raises a CommandException before any
 * output.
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
    public class GetRoles : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;

        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetRoles()
        {
        }

        /// <summary>
        /// Subscribes to the configuration's PropertyChanged so the cached configuration tracks the
        /// sender of a change; Dispose undoes the subscription.
        /// </summary>
        public GetRoles(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Removing the handler before the base dispose stops the configuration's event from
        /// keeping this command referenced.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getroles";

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

            // Without this check a group outside the current groups would reach the role fetch; it
            // fails here with NotInGroup instead.
            if (!currentGroups.ContainsKey(groupUUID))
            {
                throw new CommandException(Error.NotInGroup);
            }

            (var getGroupRolesSucceeded, var groupRoles) = await global::Corrade.Grid.Services.GetGroupRoles(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
            if (!getGroupRolesSucceeded)
            {
                throw new CommandException(Error.TimeoutGettingGroupRoles);
            }

            // Each role contributes four consecutive entries in a fixed order, so two roles give
            // eight strings and a consumer must read the output in groups of four. Role order
            // follows the dictionary's value enumeration, and a group with no roles yields
            // nothing.
            foreach (var groupRole in groupRoles.Values)
            {
                yield return groupRole.Name;
                yield return groupRole.ID.ToString();
                yield return groupRole.Title;
                yield return groupRole.Description;
            }
        }

        /// <summary>
        /// Replaces the cached configuration with the object that raised the event, whatever
        /// property changed.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
