/*
 * Looks up a simulator and lists the corner points of every parcel's bounding box in it. The
 * current simulator is used unless a "region" argument names another connected simulator, matched
 * without regard to case. Services.RequestAllSimParcels must fill the parcel data within the
 * timeout before anything is read. The command then yields two strings per parcel. The
 * configuration reference is swapped whenever the configuration raises PropertyChanged, and the
 * handler is detached on Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.SimulatorCommands;

public class GetRegionParcelsBoundingBox : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetRegionParcelsBoundingBox()
    {
    }

    public GetRegionParcelsBoundingBox(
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
        get { return "getregionparcelsboundingbox"; }
    }

    public override IEnumerable<string> Permissions
    {
        get { return new[] { "land" }; }
    }

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        OpenMetaverse.Simulator sim = _corrade.Network.CurrentSim;
        if (args.GetAs("region", out string region))
        {
            // A given region name that matches no simulator leaves sim null instead of falling
            // back to the current simulator, so the command fails with RegionNotFound.
            sim = _corrade.Network.Simulators.FirstOrDefault(o =>
                string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
        }

        if (sim == null)
        {
            throw new CommandException(Error.RegionNotFound);
        }

        // A false result from the parcel request is reported as TimeoutGettingParcels, and nothing
        // is yielded.
        if (!await Services.RequestAllSimParcels(_corrade, sim, millisecondsTimeout, _cancellationToken))
        {
            throw new CommandException(Error.TimeoutGettingParcels);
        }

        // Iterates what Copy() returns rather than the live Parcels collection, and discards the
        // key. Each parcel yields its minimum corner then its maximum corner, so three parcels
        // give six strings and a region with no parcels gives none.
        foreach ((int _, OpenMetaverse.Parcel parcel) in sim.Parcels.Copy())
        {
            yield return parcel.AABBMin.ToString();
            yield return parcel.AABBMax.ToString();
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Keeps the instance that raised the event as the current configuration.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
