/*
 * Grants friendship rights to an agent when a script sends the "grantfriendrights" command, which
 * needs the "friendship" permission. The agent is resolved from the script input, checked against
 * the current friend list, and then given the rights read from the "rights" argument. The handler
 * registered in the constructor keeps the stored configuration in step with change events until
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Commands.Friends
{
    public class GrantFriendRights : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GrantFriendRights()
        {
        }

        public GrantFriendRights(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so only instances built
            // with a configuration have a handler to remove.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "grantfriendrights";
        public override IEnumerable<string> Permissions => ["friendship"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            var agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
            // Only agents already in the friend list can receive rights; any other resolved agent
            // ends the command with FriendNotFound before the rights are read.
            if (!_corrade.Friends.FriendList.ContainsKey(agentUUID))
            {
                throw new CommandException(Error.FriendNotFound);
            }

            args.GetAs<FriendRights>("rights", out var rights);

            _corrade.Friends.GrantRights(agentUUID, rights);

            // The command returns no values; success is shown by finishing without an exception.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Replaces the stored configuration with the object that raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
