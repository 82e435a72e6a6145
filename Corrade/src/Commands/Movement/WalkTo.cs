using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Movement;

    /// <summary>
    /// Walk to a position within the current simulator.
    /// </summary>
    public class WalkTo : Command
    {
        /// <summary>
        /// Construct a walk to command instance.
        /// </summary>
        public WalkTo()
        {
        }

        /// <summary>
        /// Construct a walk to command instance.
        /// </summary>
        public WalkTo(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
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

        private readonly CancellationToken _cancellationToken;

        private readonly Corrade _corrade;

        private CorradeConfiguration.CorradeConfiguration _configuration;

        private Log _log;


        public override string Name => nameof (WalkTo).ToLowerInvariant();

        public override IEnumerable<string> Permissions => ["movement"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            if (!args.GetAs("position", out Vector3 position))
                throw new CommandException(Error.InvalidPosition);

            // Get the maximum distance in within which to stop.
            if (!args.GetAs("vicinity", out float vicinity))
                vicinity = 2; // default to the maximum edge distance of an edge.

            // Get the walking steps affinity which is the dimension of 2 ^ n.
            // The higher the affinity, the slower the velocity is allowed to be
            // when the avatar is within its radius to allow time for animation
            // sequences to fully complete.
            if (!args.GetAs("affinity", out int affinity))
                affinity = 2;

            // Get the duration in milliseconds for which to walk or default to the
            // aimed command timeout.
            if (!args.GetAs("duration", out int duration))
                duration = millisecondsTimeout;

            // Get a list of precision segment deltas to check for distance changes.
            // 1 - Just the current target as the distance for checking.
            // 2 - Current target and half way, as the distance for checking.
            // 4 - Current target and three-quarters way, as the distance for checking.
            // 8 - Current target and seven-eighths away, as the distance for checking.
            // 16 - Current target and seven-sixteenths away, as the distance for checking.
            // 32 - Current target and seven-32nds away, as the distance for checking.
            var segments = new HashSet<int>(Enumerable.Range(0, affinity).Select(x => (int)Math.Pow(2, x)).Reverse());

            // Wait for animation to finish.
            await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);

            // Arrival and the delay race to complete this; TrySetResult lets the first win and
            // ignores the other.
            var taskCompletionSource = new TaskCompletionSource<bool>();

            // Runs on every terse update in the region. With the default affinity 2, segments is
            // {1, 2}; for vicinity 2, forward stays held while at least 16 m away, or at least 2 m
            // away below 2 m/s, or at least 4 m away below 4 m/s. Affinity 0 leaves only the 16 m
            // rule, and a negative affinity throws.
            void TerseObjectUpdateEventHandler(object s, TerseObjectUpdateEventArgs e)
            {
                // If within vicinity then stop.
                if (Vector3.Distance(position, _corrade.Self.SimPosition) <=
                    vicinity)
                {
                    // The arrival check uses 3D distance and runs before the avatar filter, so any
                    // object's update can end the walk; steering below uses horizontal distance
                    // only.
                    _corrade.Self.Movement.AtPos = false;
                    _corrade.Self.Movement.AtNeg = false;
                    taskCompletionSource.TrySetResult(true);
                    return;
                }

                // Stop if not our avatar.
                ObjectMovementUpdate update = e.Update;
                // Only the avatar's own updates steer, throttle and turn it.
                if (!update.LocalID.Equals(_corrade.Self.LocalID))
                    return;

                // Calculate distance.
                float diff = Vector2.Distance(
                    new Vector2(position.X, position.Y),
                    new Vector2(_corrade.Self.SimPosition.X, _corrade.Self.SimPosition.Y));

                // Current velocity.
                float velocity = new Vector2(_corrade.Self.Velocity.X, _corrade.Self.Velocity.Y).Length();

                //As we're checking our position to target distance for a micro move over another micro move
                //you need to give the bot space to move faster and slower and generally avoid setting the threshold too close to the MicroDistance/MoveDistance.
                //The lower the threshold, the faster the bots, but maybe not be watching as they jerk to organize walking speed since we're hitting the thumb throttle a lot per second.
                //This distance snooping is only valid for a few meters so you can't expect a bot to go across the sim or 20 meters to be able to walk at the same speed if the threshold is nore that 0.5 meters or so.
                _corrade.Self.Movement.AtPos = diff >= 16 || segments.Select(o => new
                {
                    f = new Func<int, bool>(p => diff >= vicinity * p && velocity < p * 2), i = o
                }).Select(p => p.f(p.i)).Any(p => p.Equals(true));
                _corrade.Self.Movement.AtNeg = false;
                // Re-aims toward the target on each update, so the heading follows drift.
                _corrade.Self.Movement.TurnToward(position);
            }

            // Set the toward position to the target position and move towards it.
            _corrade.Objects.TerseObjectUpdate += TerseObjectUpdateEventHandler;
            _corrade.Self.Movement.AtPos = false;
            _corrade.Self.Movement.AtNeg = false;
            // Both controls are cleared before forward is pressed, so walking starts before any
            // update arrives.
            _corrade.Self.Movement.AtPos = true;
            // Apply timeout.
            Task.Delay(duration, _cancellationToken).ContinueWith(
                _ => taskCompletionSource.TrySetResult(false),
                CancellationToken.None);
            // True means the vicinity was reached; false means the delay ran out, including when
            // the cancellation token fires, since the continuation also runs on a cancelled delay.
            bool timeout = await taskCompletionSource.Task;
            // Unsubscribing before releasing the controls keeps a late update from pressing
            // forward again.
            _corrade.Objects.TerseObjectUpdate -= TerseObjectUpdateEventHandler;
            _corrade.Self.Movement.AtPos = false;
            _corrade.Self.Movement.AtNeg = false;

            if (!timeout)
                throw new CommandException(Error.TimeoutReachingDestination);

            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
