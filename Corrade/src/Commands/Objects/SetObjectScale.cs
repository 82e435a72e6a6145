/*
 * Changes the size of an in-world object on behalf of a script command. The scale vector is read
 * and, on Second Life only, checked against per-axis limits. Then the object is looked up within a
 * search range and the request goes to the simulator that holds its region. The command yields no
 * output, and failures surface as CommandException. The configuration field follows
 * PropertyChanged notifications until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects;

public class SetObjectScale : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public SetObjectScale()
    {
    }

    public SetObjectScale(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // This subscription lasts until Dispose removes it.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "setobjectscale";

    public override IEnumerable<string> Permissions => ["interact"];

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // The scale is required, so a missing or unparsable value fails before any object lookup.
        if (!args.GetAs("scale", out Vector3 scale))
            throw new CommandException(Error.InvalidScale);

        if (Grid.Helpers.IsSecondLife(_corrade))
        {
            // Comparisons are strict, so exactly 0.01 or 64 passes, while <0.005, 1, 1> fails on
            // X. Other grids skip this check.
            if (scale.X < 0.01 || scale.Y < 0.01 || scale.Z < 0.01 || scale.X > 64 || scale.Y > 64 || scale.Z > 64)
                throw new CommandException(Error.ScaleWouldExceedBuildingConstraints);
        }

        // When uniform is absent it defaults to true.
        if (!args.GetAs("uniform", out bool uniform))
            uniform = true;

        // The default search radius is the camera's far distance.
        if (!args.GetAs("range", out float range))
            range = _corrade.Self.Movement.Camera.Far;

        if (!args.GetAs("item", out string objectKey))
            throw new CommandException(Error.NoItemSpecified);

        (var found, Primitive primitive) =
            await Grid.Services.FindObject(_corrade, objectKey, range, millisecondsTimeout, _cancellationToken);
        if (!found) throw new CommandException(Error.ObjectNotFound);

        // This matches by region handle. It fails if the object's region is not among the
        // connected simulators.
        var simulator = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle == primitive.RegionHandle);
        if (simulator == null) throw new CommandException(Error.RegionNotFound);

        // LocalID is only meaningful within one simulator, which is why it is paired with the
        // matched simulator.
        _corrade.Objects.SetScale(simulator, primitive.LocalID, scale, false, uniform);

        // On success the caller gets an empty sequence.
        yield break;
    }

    private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Replaces the stored configuration with the instance that raised the event.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
    }
}
