/*
 * Returns the four terrain detail textures of a region as strings, one per yielded item. The
 * region is the current simulator unless a "region" argument names another one. The constructor
 * subscribes to configuration change notifications so that `_configuration` is replaced by
 * whatever object raised them. Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.SimulatorCommands;

public class GetRegionTerrainTextures : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetRegionTerrainTextures()
    {
    }

    public GetRegionTerrainTextures(Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken) : base(corrade,
        configuration,
        log,
        cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Dispose removes this subscription; without that the configuration would keep a reference
        // to this command.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "getregionterraintextures";

    public override IEnumerable<string> Permissions =>
    [
        "land"
    ];

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor assigns no fields, so `_configuration` can still be null
        // here.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    ///     Gets the terrain textures for a region.
    /// </summary>
    /// <param name="group">the group used to execute the command</param>
    /// <param name="args">the inbound ScriptArgument containing the command arguments</param>
    /// <param name="millisecondsTimeout">timeout in milliseconds to wait for an asynchronous command to complete</param>
    protected override async IAsyncEnumerable<string> ExecuteCommand(
        CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        var simulator = _corrade.Network.CurrentSim;
        // The match is case-insensitive and only searches connected simulators. If a region is
        // named but not found, the result is null and the command does not fall back to the
        // current simulator.
        if (args.GetAs("region", out string region))
        {
            simulator = _corrade.Network.Simulators.FirstOrDefault(sim =>
                string.Equals(sim.Name, region, StringComparison.OrdinalIgnoreCase));
        }
        // This is also reached without a "region" argument when there is no current simulator.
        if (simulator == null)
        {
            throw new CommandException(Error.RegionNotFound);
        }

        // The values are yielded in fixed order from detail 0 to detail 3, so callers can rely on
        // their position.
        yield return (string)simulator.TerrainDetail0;

        yield return (string)simulator.TerrainDetail1;

        yield return (string)simulator.TerrainDetail2;

        yield return (string)simulator.TerrainDetail3;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A sender that is not a configuration object makes this cast throw InvalidCastException.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
