/*
 * Handles the "setmovementdata" command. The data argument, a CSV, is turned into a movement
 * object, and each of that object's control and state fields is copied onto the agent's live
 * movement settings. One update is then sent, so the simulator gets the whole new state together.
 * It tracks configuration changes through PropertyChanged and unsubscribes in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using NucleusConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Movement;

public class SetMovementData : Command
{
    private readonly Corrade _corrade;
    private readonly CancellationToken _cancellationToken;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    /// <summary>
    /// Leaves the configuration null, which the check in Dispose allows for.
    /// </summary>
    public SetMovementData()
    {
    }

    public SetMovementData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "setmovementdata";

    public override IEnumerable<string> Permissions => ["movement"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // When GetAs reports no usable data value, an empty CSV is used instead of failing, so the
        // copy below still runs on whatever ObjectFromCSV builds from no fields.
        if (!args.GetAs("data", out CSV data))
            data = new CSV();
        // ObjectFromCSV is called on the current movement object, and its result is read field by
        // field below.
        var movement = _corrade.Self.Movement.ObjectFromCSV(data);

        // Assigning each property separately keeps the live movement object in place, so only its
        // values change.
        _corrade.Self.Movement.AlwaysRun = movement.AlwaysRun;
        _corrade.Self.Movement.AtNeg = movement.AtNeg;
        _corrade.Self.Movement.AtPos = movement.AtPos;
        _corrade.Self.Movement.AutoResetControls = movement.AutoResetControls;
        _corrade.Self.Movement.Away = movement.Away;
        _corrade.Self.Movement.BodyRotation = movement.BodyRotation;
        _corrade.Self.Movement.FastAt = movement.FastAt;
        _corrade.Self.Movement.FastLeft = movement.FastLeft;
        _corrade.Self.Movement.FastUp = movement.FastUp;
        _corrade.Self.Movement.Flags = movement.Flags;
        _corrade.Self.Movement.Fly = movement.Fly;
        _corrade.Self.Movement.HeadRotation = movement.HeadRotation;
        _corrade.Self.Movement.LButtonDown = movement.LButtonDown;
        _corrade.Self.Movement.MLButtonUp = movement.MLButtonUp;
        _corrade.Self.Movement.Mouselook = movement.Mouselook;
        _corrade.Self.Movement.NudgeAtNeg = movement.NudgeAtNeg;
        _corrade.Self.Movement.NudgeAtPos = movement.NudgeAtPos;
        _corrade.Self.Movement.NudgeLeftNeg = movement.NudgeLeftNeg;
        _corrade.Self.Movement.NudgeLeftPos = movement.NudgeLeftPos;
        _corrade.Self.Movement.NudgeUpNeg = movement.NudgeUpNeg;
        _corrade.Self.Movement.PitchNeg = movement.PitchNeg;
        _corrade.Self.Movement.PitchPos = movement.PitchPos;
        _corrade.Self.Movement.SitOnGround = movement.SitOnGround;
        _corrade.Self.Movement.StandUp = movement.StandUp;
        _corrade.Self.Movement.State = movement.State;
        _corrade.Self.Movement.Stop = movement.Stop;
        _corrade.Self.Movement.TurnLeft = movement.TurnLeft;
        _corrade.Self.Movement.TurnRight = movement.TurnRight;
        _corrade.Self.Movement.UpdateInterval = movement.UpdateInterval;
        _corrade.Self.Movement.UpNeg = movement.UpNeg;
        _corrade.Self.Movement.UpPos = movement.UpPos;
        _corrade.Self.Movement.YawNeg = movement.YawNeg;
        _corrade.Self.Movement.YawPos = movement.YawPos;

        // Sent only after every field is set, so the update carries the complete new state.
        _corrade.Self.Movement.SendUpdate(true);
        // Nothing is yielded, so the command returns no output on success.
        yield break;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Swaps in the configuration instance that raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    protected override void Dispose(bool disposing)
    {
        // Guards the unsubscribe for instances made with the parameterless constructor.
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }
}
