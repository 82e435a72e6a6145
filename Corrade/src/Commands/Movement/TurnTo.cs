/*
 * Handles a command that reads a "position" vector from the script input, turns the avatar toward
 * it and yields the result of that turn call as text. The constructor subscribes to configuration
 * change notifications so that the stored configuration follows the sender, and Dispose removes
 * that subscription.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Movement;

    /// <summary>
    /// Rotate the avatar towards a position within the current simulator.
    /// </summary>
    public class TurnTo : Command
    {
        /// <summary>
        /// Construct a turnto command instance.
        /// </summary>
        public TurnTo()
        {
        }

        /// <summary>
        /// Construct a turnto command instance.
        /// </summary>
        public TurnTo(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            // The configuration object keeps a reference to this handler, and so to this instance,
            // until Dispose unsubscribes it.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            base.Dispose(disposing);
        }

        private readonly CancellationToken _cancellationToken;

        private readonly Corrade _corrade;

        private CorradeConfiguration.CorradeConfiguration _configuration;

        private Log _log;


        /// <summary>
        /// Gives "turnto", the name this command is known by.
        /// </summary>
        public override string Name => nameof (TurnTo).ToLowerInvariant();

        public override IEnumerable<string> Permissions => ["movement"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // A missing or unparsable position aborts the command before the avatar moves.
            if (!args.GetAs("position", out Vector3 position))
                throw new CommandException(Error.InvalidPosition);

            yield return _corrade.Self.Movement.TurnToward(
                position, true).ToString();
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change replaces the stored configuration with the sender instance.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
