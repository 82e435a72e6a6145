/*
 * Runs the autopilot command, which either cancels the avatar's autopilot or sends the avatar
 * toward a region-local position. For "start", the avatar stands up, is deanimated, turns toward
 * the target and is sent there in global grid coordinates. The constructor subscribes to
 * configuration changes and Dispose unsubscribes.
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

namespace Corrade.Commands.Movement
{
    public class Autopilot : Command
    {
        private readonly Corrade _corrade;
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public Autopilot()
        {
        }

        public Autopilot(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Keeps _configuration pointing at whichever configuration object last raised a
            // change.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so this guard skips
            // unsubscribing in that case.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => @"autopilot";

        public override IEnumerable<string> Permissions => [@"movement"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // The return value is ignored, so any action value that matches neither case falls to
            // default and throws UnknownAction.
            args.GetAs(@"action", out string action);
            Vector3 position;
            switch (action)
            {
                case @"stop":
                    _corrade.Self.AutoPilotCancel();
                    break;
                case @"start":
                    if (!args.GetAs(@"position", out position))
                    {
                        throw new CommandException(Error.InvalidPosition);
                    }

                    uint x, y;
                    // The region handle packs the region's global X and Y offsets into one value.
                    // For example, offsets 256000 and 256256 with local (128, 64, 20) give a
                    // target of (256128, 256320, 20).
                    Utils.LongToUInts(_corrade.Network.CurrentSim.Handle, out x, out y);

                    // Stand up if seated.
                    if (_corrade.Self.Movement.SitOnGround ||
                        !_corrade.Self.SittingOn.Equals(0))
                    {
                        _corrade.Self.Stand();
                    }

                    await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);

                    // Cancel any previous autopilot.
                    _corrade.Self.AutoPilotCancel();
                    // Turn towards the position.
                    _corrade.Self.Movement.TurnToward(position, true);
                    // Start autopilot.
                    _corrade.Self.AutoPilot(position.X + x, position.Y + y, position.Z);
                    break;
                default:
                    throw new CommandException(Error.UnknownAction);
            }

            // No output lines are produced; the command acts only through its side effects.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
