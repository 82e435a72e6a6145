/*
 * Makes the bot sit on the ground as a command: if it is already seated, either on the ground or
 * on an object, it stands first, then awaits the shared deanimate helper with the script
 * arguments, and finally calls SitOnGround. The constructor subscribes to the configuration's
 * PropertyChanged event so the cached configuration follows the sender, and Dispose removes that
 * subscription before handing off to the base class.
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
    public class Relax : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public Relax()
        {
        }

        public Relax(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            // The parameterless constructor leaves _configuration null, so an instance built that
            // way has no handler to remove.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// The command name is the class name in invariant lower case, here "relax".
        /// </summary>
        public override string Name => nameof(Relax).ToLowerInvariant();

        public override IEnumerable<string> Permissions => new[] { "movement" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // A nonzero SittingOn means seated on an object, so standing first covers both seated
            // states before sitting down again.
            if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn != 0)
                _corrade.Self.Stand();
            await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
            _corrade.Self.SitOnGround();
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
