/*
 * Sets the description text of an in-world primitive from script input. On Second Life,
 * descriptions longer than 127 characters are rejected. The primitive is found within a range that
 * defaults to the camera's far distance. The change is sent to the simulator whose handle matches
 * the primitive's region. Nothing is yielded, and errors are raised as CommandException. A
 * PropertyChanged handler, removed again in Dispose, keeps the configuration field current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects;

public class SetPrimitiveDescription : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public SetPrimitiveDescription()
    {
    }

    public SetPrimitiveDescription(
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
        // The handler stays attached until Dispose detaches it.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "setprimitivedescription";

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
        // The length check runs only when a description was supplied and the grid is Second Life.
        // For example, 127 characters pass and 128 throw DescriptionTooLarge.
        if (args.GetAs("description", out string description) && Grid.Helpers.IsSecondLife(_corrade) &&
            description.Length > 127)
            throw new CommandException(Error.DescriptionTooLarge);

        // The default search radius is the camera's far distance.
        if (!args.GetAs("range", out float range))
            range = _corrade.Self.Movement.Camera.Far;

        if (!args.GetAs("item", out string primitiveKey))
            throw new CommandException(Error.NoItemSpecified);

        (var found, Primitive primitive) =
            await Grid.Services.FindPrimitive(_corrade, primitiveKey, range, millisecondsTimeout, _cancellationToken);
        // A failed lookup stops the command before any simulator is chosen.
        if (!found) throw new CommandException(Error.PrimitiveNotFound);

        // The primitive's region handle selects the simulator, and LocalID is only valid within
        // it.
        var simulator = _corrade.Network.Simulators.FirstOrDefault(sim => sim.Handle == primitive.RegionHandle);
        if (simulator == null) throw new CommandException(Error.RegionNotFound);
        _corrade.Objects.SetDescription(simulator, primitive.LocalID, description);

        // Nothing is returned to the caller on success.
        yield break;
    }

    private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Stores the configuration instance that raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
    }
}
