/*
 * Moves the bot's avatar one step in a named direction. The "nudge" command requires the
 * "movement" permission and maps the "direction" argument to an agent control flag. It then sends
 * a single manual agent update carrying that flag. Every other field of the update is copied from
 * the avatar's current camera and body state, so only the requested movement changes. Unknown
 * directions throw before anything is sent. A PropertyChanged handler refreshes the configuration
 * reference, and the subscription is removed on disposal.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Movement
{
    public class Nudge : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves _configuration null, which is why Dispose tests it before detaching the handler.
        /// </summary>
        public Nudge()
        {
        }

        public Nudge(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "nudge";

        public override IEnumerable<string> Permissions => ["movement"];

        /// <summary>
        /// Yields no strings. It returns once the update has been handed to the movement layer, or
        /// throws for an unknown direction.
        /// </summary>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            string direction;
            args.GetAs("direction", out direction);
            // The six accepted values each pair an axis with a sign. Back and forward use the AT
            // axis, negative and positive. Left and right use the LEFT axis, positive and
            // negative. Up and down use the UP axis, positive and negative. For example, "right"
            // sends AGENT_CONTROL_LEFT_NEG, which moves opposite the left axis.
            switch (direction)
            {
                case "back":
                    // Passes the current camera position, its at, left and up axes, the body and
                    // head rotations and the camera far distance unchanged, with no agent flags or
                    // state. The final false is the reliable argument, so the update is not sent
                    // as a reliable packet.
                    _corrade.Self.Movement.SendManualUpdate(AgentManager.ControlFlags.AGENT_CONTROL_AT_NEG,
                        _corrade.Self.Movement.Camera.Position,
                        _corrade.Self.Movement.Camera.AtAxis, _corrade.Self.Movement.Camera.LeftAxis,
                        _corrade.Self.Movement.Camera.UpAxis, _corrade.Self.Movement.BodyRotation,
                        _corrade.Self.Movement.HeadRotation,
                        _corrade.Self.Movement.Camera.Far, AgentFlags.None, AgentState.None, false);
                    break;
                case "forward":
                    _corrade.Self.Movement.SendManualUpdate(AgentManager.ControlFlags.AGENT_CONTROL_AT_POS,
                        _corrade.Self.Movement.Camera.Position,
                        _corrade.Self.Movement.Camera.AtAxis, _corrade.Self.Movement.Camera.LeftAxis,
                        _corrade.Self.Movement.Camera.UpAxis, _corrade.Self.Movement.BodyRotation,
                        _corrade.Self.Movement.HeadRotation,
                        _corrade.Self.Movement.Camera.Far, AgentFlags.None, AgentState.None, false);
                    break;
                case "left":
                    _corrade.Self.Movement.SendManualUpdate(AgentManager.ControlFlags.AGENT_CONTROL_LEFT_POS,
                        _corrade.Self.Movement.Camera.Position,
                        _corrade.Self.Movement.Camera.AtAxis, _corrade.Self.Movement.Camera.LeftAxis,
                        _corrade.Self.Movement.Camera.UpAxis, _corrade.Self.Movement.BodyRotation,
                        _corrade.Self.Movement.HeadRotation,
                        _corrade.Self.Movement.Camera.Far, AgentFlags.None, AgentState.None, false);
                    break;
                case "right":
                    _corrade.Self.Movement.SendManualUpdate(AgentManager.ControlFlags.AGENT_CONTROL_LEFT_NEG,
                        _corrade.Self.Movement.Camera.Position,
                        _corrade.Self.Movement.Camera.AtAxis, _corrade.Self.Movement.Camera.LeftAxis,
                        _corrade.Self.Movement.Camera.UpAxis, _corrade.Self.Movement.BodyRotation,
                        _corrade.Self.Movement.HeadRotation,
                        _corrade.Self.Movement.Camera.Far, AgentFlags.None, AgentState.None, false);
                    break;
                case "up":
                    _corrade.Self.Movement.SendManualUpdate(AgentManager.ControlFlags.AGENT_CONTROL_UP_POS,
                        _corrade.Self.Movement.Camera.Position,
                        _corrade.Self.Movement.Camera.AtAxis, _corrade.Self.Movement.Camera.LeftAxis,
                        _corrade.Self.Movement.Camera.UpAxis, _corrade.Self.Movement.BodyRotation,
                        _corrade.Self.Movement.HeadRotation,
                        _corrade.Self.Movement.Camera.Far, AgentFlags.None, AgentState.None, false);
                    break;
                case "down":
                    _corrade.Self.Movement.SendManualUpdate(AgentManager.ControlFlags.AGENT_CONTROL_UP_NEG,
                        _corrade.Self.Movement.Camera.Position,
                        _corrade.Self.Movement.Camera.AtAxis, _corrade.Self.Movement.Camera.LeftAxis,
                        _corrade.Self.Movement.Camera.UpAxis, _corrade.Self.Movement.BodyRotation,
                        _corrade.Self.Movement.HeadRotation,
                        _corrade.Self.Movement.Camera.Far, AgentFlags.None, AgentState.None, false);
                    break;
                // Any other value, including null, throws UnknownDirection, so no update is sent.
                default:
                    throw new CommandException(Error.UnknownDirection);
            }

            // Each call sends a single update; nothing here repeats it or sends a later one that
            // clears the control flag.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Points the command at the configuration object that raised the event; the cast
            // throws if the sender is of another type.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
