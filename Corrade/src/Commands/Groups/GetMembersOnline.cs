/*
 * Streams the names and UUIDs of a group's online members. The command resolves the target group,
 * confirms the bot belongs to it among its current groups, fetches the member list, and yields a
 * name followed by a UUID for each member whose status is exactly "Online". The configuration
 * reference is refreshed whenever the configuration raises PropertyChanged, and that handler is
 * detached on disposal.
 */
using System.Collections.Generic;
using System.Threading;
using ConfigurationEvents = System.ComponentModel.PropertyChangedEventArgs;
using OpenMetaverse;

namespace Corrade.Commands.Groups
{
    public class GetMembersOnline : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        /// <summary>
        /// Not readonly because the PropertyChanged handler replaces it with the sender.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GetMembersOnline()
        {
        }

        public GetMembersOnline(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor never sets the configuration, so there may be nothing
            // to unsubscribe.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            base.Dispose(disposing);
        }
        public override string Name { get; } = "getmembersonline";

        public override IEnumerable<string> Permissions => ["group"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, Serialization.ScriptInput args, int millisecondsTimeout)
        {
            var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);

            var (succeeded, currentGroups) = await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
            if (!succeeded)
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            // Membership is checked before the member fetch, so a group the bot has left fails
            // with NotInGroup rather than a timeout.
            if (!currentGroups.ContainsKey(groupUUID))
                throw new CommandException(Error.NotInGroup);
            var (success, members) = await Grid.Services.GetGroupMembers(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.TimeoutGettingGroupMembers);
            foreach (var member in members.Values)
            {
                // This is an exact, case-sensitive match, so any other status string is skipped.
                if (!string.Equals(member.OnlineStatus, "Online"))
                    continue;

                var (result, resolver) = await Grid.Resolvers.AgentUUIDToName(_corrade, member.ID, millisecondsTimeout, _cancellationToken);
                // Members whose names cannot be resolved are dropped whole, which keeps every name
                // paired with its UUID.
                if (!result)
                    continue;

                // Two online members yield four strings: name, UUID, name, UUID.
                yield return resolver;
                yield return member.ID.ToString();
            }
        }

        private void Configuration_PropertyChanged(object sender, ConfigurationEvents e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
