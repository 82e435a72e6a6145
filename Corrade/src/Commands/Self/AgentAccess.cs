/*
 * Reads or changes the agent's maturity access rating. The "get" action yields the current value
 * held on Self. The "set" action accepts only the exact strings PG, M or A and sends the request.
 * It then waits on one TaskCompletionSource that either the reply callback or a timeout timer
 * completes, whichever comes first. Any unrecognised action or rating throws a CommandException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.Self
{
    public class AgentAccess : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public AgentAccess()
        {
        }

        /// <summary>
        /// Stores the shared services and subscribes to configuration changes, and Dispose removes
        /// the subscription again.
        /// </summary>
        public AgentAccess(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets and sets the maturity rating for the agent.
        /// </summary>
        public override string Name => "agentaccess";

        public override IEnumerable<string> Permissions => ["grooming"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            args.GetAs("action", out string action);

            // Any action other than "get" or "set", including an absent one, ends in
            // UnknownAction.
            switch (action)
            {
                case "get":
                    yield return _corrade.Self.AgentAccess;
                    yield break;
                case "set":
                    args.GetAs("access", out string accessRating);

                    switch (accessRating)
                    {
                        // The match is case-sensitive, so "pg" is rejected as UnknownAgentAccess.
                        case "PG":
                        case "M":
                        case "A":
                            // Both the reply callback and the timer use TrySetResult, so only the
                            // first to finish decides the result and the other is ignored.
                            var agentAccessSetEvent = new TaskCompletionSource<bool>();
                            await _corrade.Self.SetAgentAccess(accessRating, o => agentAccessSetEvent.TrySetResult(o.Success),
                                _cancellationToken);
                            // The timer starts only after the send is awaited, so the total wait
                            // can exceed millisecondsTimeout. ContinueWith without options also
                            // runs when the delay is cancelled, so cancelling the token ends the
                            // wait as a failure.
                            _ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(_ => agentAccessSetEvent.TrySetResult(false), CancellationToken.None);
                            // A false here comes from either a reply with Success false or the
                            // timeout.
                            if (!await agentAccessSetEvent.Task)
                                throw new CommandException(Error.CouldNotSetAgentAccess);
                            yield break;
                        default:
                            throw new CommandException(Error.UnknownAgentAccess);
                    }
                default:
                    throw new CommandException(Error.UnknownAction);
            }
        }

        /// <summary>
        /// Replaces the stored configuration with the instance that raised the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
