/*
 * Makes the agent fire once as if clicking the mouse in mouselook, optionally turning toward a
 * given position first. The same Movement object holds all flags across calls. Three SendUpdate
 * calls send three states in order: button pressed, button released with the animation finished,
 * and everything cleared.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Self
{
    public class Shoot : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;

        private CorradeConfiguration.CorradeConfiguration _configuration;

        private Log _log;

        public Shoot()
        {
        }

        public Shoot(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "shoot";

        public override IEnumerable<string> Permissions
        {
            // Callers need the interact permission.
            get { yield return "interact"; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // Turning only happens when a position argument converts to a Vector3. Otherwise the
            // agent fires in its current facing.
            if (args.GetAs("position", out Vector3 position))
            {
                _corrade.Self.Movement.TurnToward(position);
            }

            // The first update sends mouselook with the button held down, which is the press.
            _corrade.Self.Movement.Mouselook = true;
            _corrade.Self.Movement.MLButtonDown = true;
            _corrade.Self.Movement.SendUpdate(true);
            // The second update sends the release. The down flag is cleared so the button is not
            // reported as both held and released.
            _corrade.Self.Movement.MLButtonUp = true;
            _corrade.Self.Movement.MLButtonDown = false;
            _corrade.Self.Movement.FinishAnim = true;
            _corrade.Self.Movement.SendUpdate(true);
            // The flags stay set on Movement, so this reset and final update stop later movement
            // updates from carrying mouselook or button state.
            _corrade.Self.Movement.Mouselook = false;
            _corrade.Self.Movement.MLButtonUp = false;
            _corrade.Self.Movement.FinishAnim = false;
            _corrade.Self.Movement.SendUpdate(true);
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
