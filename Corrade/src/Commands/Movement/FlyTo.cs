/*
 * Flies the agent toward a required position until it is within a vicinity (default 2) on both
 * height and ground distance, or until a duration (default the command timeout) runs out. A
 * handler on terse object updates re-decides the climb, descend and forward controls on each
 * update and turns the agent toward the target. A completion source is resolved true by arrival or
 * false by the delay, whichever comes first. Afterwards the handler is removed and every control
 * is cleared. A timeout raises an error; otherwise the optional "fly" argument sets the final
 * flight state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Serialization;
using System.Threading.Tasks;
using OpenMetaverse;
using Vector2 = OpenMetaverse.Vector2;
using Vector3 = OpenMetaverse.Vector3;

namespace Corrade.Commands.Movement;
public class FlyTo : Command
{
    public FlyTo()
    {
    }

    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;

    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public FlyTo(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "flyto";

    public override IEnumerable<string> Permissions => new[] { "movement" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        Serialization.ScriptInput args, int millisecondsTimeout)
    {
        if (!args.GetAs("position", out Vector3 position))
            throw new CommandException(Error.InvalidPosition);

        if (!args.GetAs("vicinity", out float vicinity))
            vicinity = 2.0f;

        if (!args.GetAs("affinity", out int affinity))
            affinity = 2;

        if (!args.GetAs("duration", out int duration))
            duration = millisecondsTimeout;

        /* Set segment affinities. */
        var segments = new HashSet<int>(Enumerable.Range(0, affinity)
            .Select(x => (int)Math.Pow(2, x)).Reverse());

        // TrySetResult lets the first of arrival or timeout decide the outcome, and the later call
        // is ignored.
        var taskCompletionSource = new TaskCompletionSource<bool>();
        // A local function captures position, vicinity and segments, and the same reference can be
        // both added to and removed from the event.
        void TerseObjectUpdateHandler(object s, TerseObjectUpdateEventArgs e)
        {
            // The arrival check runs before the local ID filter, so an update for any object can
            // complete the move. Arrival is where the climb and the forward move below stop: the
            // height and the distance over the ground each within the vicinity.
            if (Math.Abs(position.Z - _corrade.Self.SimPosition.Z) <= vicinity &&
                Vector2.Distance(new Vector2(position.X, position.Y),
                    new Vector2(_corrade.Self.SimPosition.X, _corrade.Self.SimPosition.Y)) <= vicinity)
            {
                _corrade.Self.Movement.AtPos = false;
                _corrade.Self.Movement.AtNeg = false;
                _corrade.Self.Movement.UpPos = false;
                _corrade.Self.Movement.UpNeg = false;
                taskCompletionSource.TrySetResult(true);
                return;
            }

            var objectMovementUpdateBlock = e.Update;

            if (!objectMovementUpdateBlock.LocalID.Equals(_corrade.Self.LocalID)) return;

            /* Z movement */
            var diff = position.Z - _corrade.Self.SimPosition.Z;

            // The agent climbs when the target is over 16 higher, or when for some p in segments
            // the gap exceeds vicinity*p while upward speed is below 2p. With vicinity 2 and
            // affinity 2, segments is {2,1}. A gap of 5 at speed 3 climbs, since 5>4 and 3<4. A
            // gap of 3 at speed 3 fails both checks, so the agent coasts. An affinity of 0 leaves
            // segments empty, and only the 16 threshold applies.
            _corrade.Self.Movement.UpPos =
                diff > 16 ||
                segments.Select(o => new
                {
                    f = new Func<int, bool>(p =>
                        (diff > vicinity * p) && (_corrade.Self.Velocity.Z < p * 2)),
                    i = o
                }).Select(p => p.f.Invoke(p.i)).Any(o => o.Equals(true));

            // Descent mirrors the climb with a -23 threshold and a cap on downward speed.
            _corrade.Self.Movement.UpNeg =
                diff < -23 ||
                segments.Select(o => new
                {
                    f = new Func<int, bool>(p =>
                        (diff < -vicinity * p) && (_corrade.Self.Velocity.Z > -p * 2)),
                    i = o
                }).Select(p => p.f.Invoke(p.i)).Any(o => o.Equals(true));

            /* X/Y movement */
            diff = Vector2.Distance(new Vector2(position.X, position.Y),
                new Vector2(_corrade.Self.SimPosition.X, _corrade.Self.SimPosition.Y));
            // Horizontal speed ignores Z, matching the ground distance it is compared against.
            var velocity = new Vector2(_corrade.Self.Velocity.X, _corrade.Self.Velocity.Y).Length();

            // Forward drive uses the same scheme with >=, and TurnToward below points that drive
            // at the target.
            _corrade.Self.Movement.AtPos =
                diff >= 16 ||
                segments.Select(o => new
                {
                    f = new Func<int, bool>(p =>
                        (diff >= vicinity * p) && (velocity < p * 2)),
                    i = o
                }).Select(p => p.f.Invoke(p.i)).Any(o => o.Equals(true));

            // Backward movement is never used.
            _corrade.Self.Movement.AtNeg = false;

            /* Turn toward position */
            _corrade.Self.Movement.TurnToward(position);
        }

        await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);

        // Subscribing before the controls are set means no update after the start of movement is
        // missed.
        _corrade.Objects.TerseObjectUpdate += TerseObjectUpdateHandler;

        /* Reset movement */
        _corrade.Self.Movement.AtPos = false;
        _corrade.Self.Movement.AtNeg = false;
        _corrade.Self.Movement.UpNeg = false;

        /* Start flying in Z direction */
        _corrade.Self.Fly(true);

        /* Move into the Z direction */
        _corrade.Self.Movement.UpPos = true;

        // The continuation runs even when the token cancels the delay, so a cancellation also ends
        // the wait with false.
        Task.Delay(duration, _cancellationToken)
            .ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);

        /* Wait for the arrival of the agent */
        var ok = await taskCompletionSource.Task;

        // Detaching first stops later updates from turning controls back on after they are
        // cleared.
        _corrade.Objects.TerseObjectUpdate -= TerseObjectUpdateHandler;

        /* Stop movement */
        _corrade.Self.Movement.AtPos = false;
        _corrade.Self.Movement.AtNeg = false;
        _corrade.Self.Movement.UpPos = false;
        _corrade.Self.Movement.UpNeg = false;

        // The timeout is raised only after movement has stopped, so the agent is not left moving.
        if (!ok)
            throw new CommandException(Error.TimeoutReachingDestination);

        // Without "fly", the agent stays flying as set above.
        if (args.GetAs("fly", out bool fly))
            _corrade.Self.Fly(fly);

        yield break;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
