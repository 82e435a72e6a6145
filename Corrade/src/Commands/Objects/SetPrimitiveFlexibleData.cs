/*
 * Changes a primitive's flexible-path settings in world. ExecuteCommand finds the primitive by
 * item within an optional range (defaulting to the camera's far distance), then picks the
 * connected simulator for its region. The "data" CSV is applied with
 * ScriptSerializer.ObjectFromCSV, using the primitive's current Flexible as the starting object.
 * The result is stored on the primitive and sent with SetFlexible. The configuration reference
 * follows PropertyChanged events, and the handler is detached on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Constants;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects;

public class SetPrimitiveFlexibleData : Command
{
    private readonly Corrade _corrade;
    private readonly CancellationToken _cancellationToken;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private global::Corrade.Logging.Log _log;

    public SetPrimitiveFlexibleData()
    {
    }

    public SetPrimitiveFlexibleData(Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        global::Corrade.Logging.Log log,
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
        // Instances made with the parameterless constructor have no configuration, so the
        // unsubscribe is skipped for them.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "setprimitiveflexibledata";

    public override IEnumerable<string> Permissions =>
    [
        "interact"
    ];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        if (!args.GetAs("range", out float range))
        {
            range = _corrade.Self.Movement.Camera.Far;
        }

        if (!args.GetAs("item", out string item))
        {
            throw new CommandException(Error.NoItemSpecified);
        }

        (bool succeeded, Primitive primitive) = await Grid.Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
        if (!succeeded)
        {
            throw new CommandException(Error.PrimitiveNotFound);
        }

        // SetFlexible needs the simulator that owns the primitive; with no connection to that
        // region the command fails with RegionNotFound.
        Simulator simulator = _corrade.Network.Simulators.FirstOrDefault(sim => sim.Handle == primitive.RegionHandle);
        if (simulator == null)
        {
            throw new CommandException(Error.RegionNotFound);
        }

        // Missing data is not an error: an empty CSV is passed on instead.
        if (!args.GetAs("data", out CSV data))
        {
            data = new CSV();
        }

        // The result is assigned back to primitive.Flexible before sending, so the local copy
        // matches the values sent to the simulator.
        primitive.Flexible = ScriptSerializer.ObjectFromCSV(primitive.Flexible, data);
        _corrade.Objects.SetFlexible(simulator, primitive.LocalID, primitive.Flexible);

        // Nothing is yielded; finishing without an exception means the request was sent.
        yield break;
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
