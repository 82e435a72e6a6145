/*
 * Resolves a grid-wide position to a parcel and returns the requested fields of that parcel's
 * information as CSV strings. The global coordinates are split into a region handle and a position
 * inside that region. The parcel UUID is then requested for that pair, and the parcel details are
 * fetched by that UUID.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.ParcelCommands;

public class GetRemoteParcelInfoData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetRemoteParcelInfoData()
    {
    }

    public GetRemoteParcelInfoData(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "getremoteparcelinfodata";

    public override IEnumerable<string> Permissions => ["land"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // With no global argument, the agent's own global position is used, with each double
        // component narrowed to float.
        if (!args.GetAs("global", out Vector3 global))
            global =
                new Vector3((float)_corrade.Self.GlobalPosition.X, (float)_corrade.Self.GlobalPosition.Y,
                    (float)_corrade.Self.GlobalPosition.Z);
        var simPosition = Vector3.Zero;
        // The helper writes the offset inside the region into the X and Y of simPosition, while Z
        // stays zero.
        var regionHandle = OpenMetaverse.Helpers.GlobalPosToRegionHandle(global.X, global.Y, out simPosition.X, out simPosition.Y);
        if (regionHandle.Equals(0))
            throw new CommandException(Error.RegionNotFound);

        // Only the handle and the local position identify the region here, so the region ID is
        // passed as UUID.Zero.
        var parcelID = await _corrade.Parcels.RequestRemoteParcelIDAsync(simPosition, regionHandle, UUID.Zero,
            _cancellationToken);
        if (parcelID.Equals(UUID.Zero))
            throw new CommandException(Error.CouldNotFindParcel);

        // Item1 reports success, and Item2 carries the parcel information that is serialized
        // below.
        var info = await Services.GetParcelInfo(_corrade, parcelID, millisecondsTimeout, _cancellationToken);
        if (!info.Item1)
            throw new CommandException(Error.CouldNotGetParcelInfo);
        if (!args.GetAs("data", out CSV data))
            data = [];
        foreach (var o in ScriptSerializer.ObjectToCSV(info.Item2, data))
            yield return o;
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Replaces the stored reference with the configuration that raised the event, which is the
        // object Dispose later unsubscribes from.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }
}
