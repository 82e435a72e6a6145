/*
 * Lists the members of a group the agent belongs to as a flat sequence of strings. ExecuteCommand
 * resolves the target group from the script input, checks that the agent is currently in it, then
 * reads the group's cached member list and emits a name and an id for each member. Failures throw
 * CommandException before anything is yielded. The instance subscribes to configuration change
 * notifications when constructed and unsubscribes when disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.Groups
{
    public class GetMembers : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the sender of each
        /// change notification.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// Leaves every field null, so Dispose has to cope with a null configuration.
        /// </summary>
        public GetMembers()
        {
        }

        public GetMembers(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Only an instance from the parameterless constructor reaches here with null, and it
            // never subscribed.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getmembers";
        public override IEnumerable<string> Permissions => new[] { "group" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            var id =
                await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);

            var (hasCurrentGroups, currentGroups) = await global::Corrade.Grid.Services.GetCurrentGroups(
                _corrade, millisecondsTimeout, _cancellationToken);
            // A failed lookup of current groups gets its own error, separate from not being in the
            // group.
            if (!hasCurrentGroups)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            if (!currentGroups.ContainsKey(id))
            {
                throw new CommandException(Error.NotInGroup);
            }

            var (hasCachedGroupMembers, cachedGroupMembers) = await global::Corrade.Grid.Services.GetCachedGroupMembers(
                _corrade, id, millisecondsTimeout, _cancellationToken);
            if (!hasCachedGroupMembers)
            {
                throw new CommandException(Error.TimeoutGettingGroupMembers);
            }
            
            // Each member yields two entries, full name then id, so a member named First Last
            // produces "First Last" followed by its UUID string. An empty list yields nothing.
            foreach (var member in cachedGroupMembers)
            {
                yield return $"{member.FirstName} {member.LastName}";
                yield return (string)member.Id;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Casts the sender, so a notification raised by any other type throws
            // InvalidCastException.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
