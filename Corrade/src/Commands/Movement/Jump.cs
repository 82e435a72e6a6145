/*
 * Makes the bot's avatar jump. The "jump" command requires the "movement" permission and reads an
 * "action" argument. It stands the avatar up if seated, awaits Grid.Helpers.Deanimate, and then
 * starts or stops the jump. A PropertyChanged handler keeps the configuration reference current
 * and is detached on disposal.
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
    public class Jump : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves _configuration null, which is why Dispose tests it for null.
        /// </summary>
        public Jump()
        {
        }

        public Jump(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "jump";

        public override IEnumerable<string> Permissions => ["movement"];

        /// <summary>
        /// Yields no strings. Standing happens before the action is checked, so an unknown action
        /// still stands a seated avatar up before throwing.
        /// </summary>
        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Stand up.
            if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn > 0)
            {
                _corrade.Self.Stand();
            }

            string action;
            args.GetAs("action", out action);
            // Any value other than "start" or "stop", including null, reaches default and throws
            // UnknownAction.
            switch (action)
            {
                case "start":
                case "stop":
                    // Stand up.
                    if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn > 0)
                    {
                        _corrade.Self.Stand();
                    }

                    await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
                    // The ordinal test passes true for "start" and false for "stop".
                    _corrade.Self.Jump(string.Equals(action, "start", StringComparison.Ordinal));
                    yield break;
                default:
                    throw new CommandException(Error.UnknownAction);
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Adopts the object that raised the event as the configuration; the cast throws if the
            // sender is of another type.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
