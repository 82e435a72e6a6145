/*
 * Looks up one agent's membership record in a group and streams it out as CSV fields. The command
 * resolves the target group and then the agent from the script input, fetches the group's whole
 * member list, and picks the agent's entry by UUID. It then hands that entry to the script
 * serializer together with the data CSV. A PropertyChanged subscription keeps the stored
 * configuration current until Dispose detaches it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Groups
{
    public class GetGroupMemberData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Replaced by the sender of each PropertyChanged event; stays null when the parameterless
        /// constructor is used.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration? _configuration;

        private Log? _log;

        /// <summary>
        ///     Default constructor for the class.
        /// </summary>
        public GetGroupMemberData()
        {
        }

        public GetGroupMemberData(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken)
            : base(
                corrade,
                configuration,
                log,
                cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The configuration keeps a reference to this command through this handler until
            // Dispose removes it.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Skips unsubscribing for instances built with the parameterless constructor, which
            // never subscribed.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Evaluates to "getgroupmemberdata".
        /// </summary>
        public override string Name => nameof(GetGroupMemberData).ToLowerInvariant();
        public override IEnumerable<string> Permissions => ["group"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // When GetAs reports no usable data value, an empty CSV is passed to the serializer
            // instead.
            if (!args.GetAs("data", out CSV csv))
                csv = new CSV();

            UUID groupUUID =
                await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
            UUID agentUUID =
                await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);

            // The full member list is fetched even though only one agent is wanted; a false
            // success flag is reported as a timeout.
            var (success, groupMembers) = await global::Corrade.Grid.Services.GetGroupMembers(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);

            if (!success)
                throw new CommandException(Error.TimeoutGettingGroupMembers);

            // Members are keyed by agent UUID, so an agent missing from the list ends the command
            // with AgentNotInGroup rather than an empty result.
            if (!groupMembers.TryGetValue(agentUUID, out GroupMember member))
            {
                throw new CommandException(Error.AgentNotInGroup);
            }

            foreach (string field in ScriptSerializer.ObjectToCSV(member, csv))
                yield return field;
        }

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any property change, whichever property it is, swaps in the sender object.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }
    }
}
