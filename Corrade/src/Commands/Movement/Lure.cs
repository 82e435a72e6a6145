/*
 * Sends a teleport invitation from the bot's avatar to another agent. The "lure" command requires
 * the "movement" permission and resolves the target's UUID from the arguments. It then sends the
 * lure with the "message" argument when one is supplied, or with no message otherwise. The command
 * yields no output strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;

namespace Corrade.Commands.Movement
{
    public class Lure : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public Lure()
        {
        }

        public Lure(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "lure";

        public override IEnumerable<string> Permissions => ["movement"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
        {
            // The helper receives the arguments, the timeout and the cancellation token.
            // Resolution finishes before any lure is sent.
            var agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);

            string message;
            if (args.GetAs("message", out message))
            {
                _corrade.Self.SendTeleportLure(agentUUID, message);
                // Ends the iterator so the message-less lure below is not also sent; each call
                // sends exactly one lure.
                yield break;
            }

            _corrade.Self.SendTeleportLure(agentUUID);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
