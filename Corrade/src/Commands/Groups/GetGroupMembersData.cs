/*
 * Streams the membership records of every member of a group as CSV fields. The target group is
 * resolved from the script input and its member list is fetched. Each member is then passed in
 * turn to the script serializer with the same data CSV, and this loop adds nothing between one
 * member's fields and the next. Like its single-member sibling, it tracks configuration changes
 * until disposed.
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
    public class GetGroupMembersData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Null for instances made with the parameterless constructor; otherwise swapped on each
        /// PropertyChanged event.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration? _configuration;
        private Log? _log;

        /// <summary>
        ///     Default constructor for the class.
        /// </summary>
        public GetGroupMembersData()
        {
        }

        public GetGroupMembersData(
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
            // Dispose must run to drop this handler from the configuration.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                // The null check covers instances that never subscribed.
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Evaluates to "getgroupmembersdata".
        /// </summary>
        public override string Name => nameof(GetGroupMembersData).ToLowerInvariant();
        public override IEnumerable<string> Permissions => ["group"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // With no usable data argument, an empty CSV is shared by every member's
            // serialization.
            if (!args.GetAs("data", out CSV csv))
                csv = new CSV();

            UUID groupUUID =
                await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);

            // A false success flag becomes TimeoutGettingGroupMembers before any field is yielded.
            var (success, groupMembers) = await global::Corrade.Grid.Services.GetGroupMembers(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.TimeoutGettingGroupMembers);

            // A group with no members yields no fields at all, and no error is raised.
            foreach (GroupMember member in groupMembers.Values)
            foreach (string field in ScriptSerializer.ObjectToCSV(member, csv))
                yield return field;
        }

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The sender is cast without a check, so it must be the configuration object.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }
    }
}
