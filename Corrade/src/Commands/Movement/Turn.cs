/*
 * Handles the "turn" command, which requires the "movement" permission, by rotating the agent
 * about the vertical Z axis. The required "radians" value becomes an axis-angle quaternion: it is
 * positive for "left" and negated for "right". That quaternion is multiplied into both the body
 * and head rotations, and a single manual agent update carries the matching turn control flag
 * along with the current camera values. No output is yielded, so errors reach the caller only as
 * exceptions.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

#endregion

namespace Corrade.Commands.Movement
{
    public class Turn : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Turn()
        {
        }

        public Turn(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this handler again; the handler only swaps in the sender as the
            // current configuration.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "turn";

        public override IEnumerable<string> Permissions => new[] {"movement"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Get the radians to turn.
            if (!args.GetAs("radians", out float radians))
                throw new CommandException(Error.InvalidAngleProvided);
            // The result is ignored, so a missing or unknown direction, including null, goes to
            // default and throws UnknownDirection.
            args.GetAs("direction", out string direction);
            Quaternion rotateQuat;
            switch (direction)
            {
                // Turn to the left by the desired radians around the Z axis.
                case "left":
                    // Example: radians 1.5708 builds a quarter turn counter-clockwise about +Z,
                    // which is a left turn when Z points up.
                    rotateQuat = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, radians);
                    // Head and body get the same rotation so the head's orientation relative to
                    // the body stays the same after the turn.
                    _corrade.Self.Movement.BodyRotation *= rotateQuat;
                    _corrade.Self.Movement.HeadRotation *= rotateQuat;
                    // The rotations set above only take effect in the update sent here, together
                    // with the current camera position, axes and far distance.
                    _corrade.Self.Movement.SendManualUpdate(AgentManager.ControlFlags.AGENT_CONTROL_TURN_LEFT,
                        _corrade.Self.Movement.Camera.Position, _corrade.Self.Movement.Camera.AtAxis,
                        _corrade.Self.Movement.Camera.LeftAxis, _corrade.Self.Movement.Camera.UpAxis,
                        _corrade.Self.Movement.BodyRotation,
                        _corrade.Self.Movement.HeadRotation, _corrade.Self.Movement.Camera.Far, AgentFlags.None,
                        AgentState.None, false);
                    break;
                case "right":
                    // The angle is negated, so the same "radians" value turns clockwise by the
                    // same amount.
                    rotateQuat = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -radians);
                    _corrade.Self.Movement.BodyRotation *= rotateQuat;
                    _corrade.Self.Movement.HeadRotation *= rotateQuat;
                    _corrade.Self.Movement.SendManualUpdate(AgentManager.ControlFlags.AGENT_CONTROL_TURN_RIGHT,
                        _corrade.Self.Movement.Camera.Position, _corrade.Self.Movement.Camera.AtAxis,
                        _corrade.Self.Movement.Camera.LeftAxis, _corrade.Self.Movement.Camera.UpAxis,
                        _corrade.Self.Movement.BodyRotation,
                        _corrade.Self.Movement.HeadRotation, _corrade.Self.Movement.Camera.Far, AgentFlags.None,
                        AgentState.None, false);
                    break;
                default:
                    throw new CommandException(Error.UnknownDirection);
            }

            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
