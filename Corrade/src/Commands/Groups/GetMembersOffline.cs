/*
 * Lists the members of a group the agent belongs to who are not reported as online. It resolves
 * the target group and checks current membership, then fetches the full member records. It filters
 * them on each member's online status and resolves each remaining id to a name through a separate
 * grid lookup. Each kept member adds a name followed by its id to the output. The command
 * subscribes to configuration change notifications on construction and releases them on disposal.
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
    public class GetMembersOffline : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Reassigned by Configuration_PropertyChanged, hence not readonly.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GetMembersOffline()
        {
        }

        public GetMembersOffline(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken)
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
            // Null only for an instance from the parameterless constructor, which never
            // subscribed.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getmembersoffline";
        public override IEnumerable<string> Permissions => new[] { "group" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            var id =
                await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);

            var (hasCurrentGroups, currentGroups) = await global::Corrade.Grid.Services.GetCurrentGroups(
                _corrade, millisecondsTimeout, _cancellationToken);
            if (!hasCurrentGroups)
            {
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            }

            if (!currentGroups.ContainsKey(id))
            {
                throw new CommandException(Error.NotInGroup);
            }

            // The records come back keyed, and only the values are walked below. Each value
            // carries the OnlineStatus string used for filtering.
            var (hasGroupMembers, groupMembers) = await global::Corrade.Grid.Services.GetGroupMembers(_corrade, id,
                millisecondsTimeout, _cancellationToken);
            if (!hasGroupMembers)
            {
                throw new CommandException(Error.TimeoutGettingGroupMembers);
            }
            
            foreach (var member in groupMembers.Values)
            {
                // string.Equals here is ordinal and case-sensitive, so only the exact text
                // "Online" is skipped. Any other status, including null or empty, counts as
                // offline.
                if (string.Equals(member.OnlineStatus, "Online"))
                {
                    continue;
                }
                // Each name lookup is awaited in turn with the full millisecondsTimeout, so the
                // worst-case run time grows with the number of offline members.
                var (success_, name) =
                    await global::Corrade.Grid.Resolvers.AgentUUIDToName(_corrade,
                        member.ID, millisecondsTimeout, _cancellationToken);
                // A member whose name cannot be resolved is dropped without failing the command,
                // and pairs already yielded still stand.
                if (!success_)
                {
                    continue;
                }

                // Name first, then the UUID string, keeping two entries per member.
                yield return name;
                yield return (string)member.ID;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Casts the sender, so a notification from another type throws InvalidCastException.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
