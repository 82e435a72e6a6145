/*
 * Implements the "scriptreset" command, which needs the "interact" permission. It reads the "all",
 * "range" and "item" arguments, finds the named primitive within range, and picks the connected
 * simulator whose handle matches the primitive's region. It then calls ResetAllScripts or
 * ResetScript.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Scripts;

public partial class ScriptReset : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public ScriptReset()
    {
    }

    public ScriptReset(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Dispose removes this subscription. Until then, each configuration change swaps the
        // reference held in _configuration.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves _configuration null, so Dispose must check for null
        // before unsubscribing.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "scriptreset";

    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        if (!args.GetAs("all", out bool all))
            all = false;
        // When no range is given, the search reaches as far as the camera's Far distance.
        if (!args.GetAs("range", out float range))
            range = _corrade.Self.Movement.Camera.Far;

        // The item argument is required. There is no default for it.
        if (!args.GetAs("item", out string entity))
            throw new CommandException(Error.NoItemSpecified);

        Primitive primitive;
        bool found;
        (found, primitive) =
            await Grid.Services.FindPrimitive(_corrade, entity, range, millisecondsTimeout, _cancellationToken);

        if (!found)
            throw new CommandException(Error.PrimitiveNotFound);

        // A primitive in a region the agent has no connection to fails with RegionNotFound.
        Simulator simulator = _corrade.Network.Simulators.FirstOrDefault(o =>
            o.Handle == primitive.RegionHandle);
        if (simulator == null)
            throw new CommandException(Error.RegionNotFound);

        if (all)
        {
            await ResetAllScripts(primitive, simulator, millisecondsTimeout);
            // Ending here stops the single-script reset from also running. Neither path yields any
            // strings.
            yield break;
        }

        await ResetScript(args, primitive, simulator, millisecondsTimeout);
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The sender is cast to the configuration type, so a sender of another type throws.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
