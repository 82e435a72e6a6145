/*
 * Sends a teleport lure request to another agent as a command. ExecuteCommand resolves the target
 * agent's UUID from the script arguments through the shared helper, passing on the caller's
 * timeout and the cancellation token. It then sends the request, with the optional "message"
 * argument when one is given, and yields nothing back to the caller. The configuration field is
 * replaced by the event sender on each PropertyChanged, and Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;

namespace Corrade.Commands.Movement
{
    public class RequestLure : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public RequestLure()
        {
        }

        public RequestLure(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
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
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => nameof(RequestLure).ToLowerInvariant();

        public override IEnumerable<string> Permissions => new[] { "movement" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            var target_uuid =
                await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
            // When the arguments carry no "message" value, the overload without a message is
            // called instead.
            if (args.GetAs("message", out string message))
                _corrade.Self.SendTeleportLureRequest(target_uuid, message);
            else
                _corrade.Self.SendTeleportLureRequest(target_uuid);
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change replaces the cached configuration with the sender, so later
            // reads see the instance that raised the event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
