/*
 * Handles the "stand" command. If the avatar is sitting on the ground or on an object, it is made
 * to stand. Grid.Helpers.Deanimate then runs with the command's arguments, and the command yields
 * no output. The stand-then-deanimate steps match the preamble of the sit command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using OpenMetaverse;

namespace Corrade.Commands.Movement
{
    /// <summary>
    /// Stand command.
    /// </summary>
    public class Stand : Command
    {
        private readonly System.Threading.CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public Stand()
        {
        }

        public Stand(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            System.Threading.CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Each configuration change replaces the stored reference with the sender; Dispose
            // detaches this handler again.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The null guard covers instances built by the parameterless constructor, where the
            // field stays unassigned.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "stand";

        public override IEnumerable<string> Permissions => new[]
        {
            "movement"
        };

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            global::Corrade.Serialization.ScriptInput args,
            int millisecondsTimeout)
        {
            // Stand up first.
            if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn != 0)
                _corrade.Self.Stand();
            // Runs even when the avatar was already standing, because it is outside the sitting
            // check.
            await Grid.Helpers.Deanimate(
                args,
                _corrade,
                _cancellationToken);
            // Completes with an empty sequence; success is shown only by the absence of an
            // exception.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The cast assumes the event sender is a configuration instance.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
