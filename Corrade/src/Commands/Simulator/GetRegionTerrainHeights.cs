/*
 * Picks a simulator the same way as the other region commands: the current one, or a
 * case-insensitive match on the "region" argument. It then reports its terrain start heights and
 * height ranges. No request is sent to the simulator, so the values are whatever the simulator
 * object already holds. Configuration changes replace the stored configuration through
 * PropertyChanged, and the subscription is removed on Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.SimulatorCommands;

public class GetRegionTerrainHeights : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetRegionTerrainHeights()
    {
    }

    public GetRegionTerrainHeights(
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
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name
    {
        get { return "getregionterrainheights"; }
    }

    public override IEnumerable<string> Permissions
    {
        get { return new[] { "land" }; }
    }

#pragma warning disable CS1998
    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        OpenMetaverse.Simulator sim = _corrade.Network.CurrentSim;
        if (args.GetAs("region", out string region))
        {
            // An unmatched region name yields null here rather than the current simulator, which
            // leads to RegionNotFound.
            sim = _corrade.Network.Simulators.FirstOrDefault(o =>
                string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
        }

        if (sim == null)
        {
            throw new CommandException(Error.RegionNotFound);
        }

        // Emits eight values as four pairs, each a start height followed by its range, for
        // suffixes 00, 01, 10 and 11 in that order. Utils.EnUsCulture fixes the number format, so
        // output does not vary with the host's locale.
        yield return sim.TerrainStartHeight00.ToString(Utils.EnUsCulture);
        yield return sim.TerrainHeightRange00.ToString(Utils.EnUsCulture);
        yield return sim.TerrainStartHeight01.ToString(Utils.EnUsCulture);
        yield return sim.TerrainHeightRange01.ToString(Utils.EnUsCulture);
        yield return sim.TerrainStartHeight10.ToString(Utils.EnUsCulture);
        yield return sim.TerrainHeightRange10.ToString(Utils.EnUsCulture);
        yield return sim.TerrainStartHeight11.ToString(Utils.EnUsCulture);
        yield return sim.TerrainHeightRange11.ToString(Utils.EnUsCulture);
    }
#pragma warning restore CS1998

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Adopts the sender as the current configuration after any property change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
