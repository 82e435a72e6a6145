/*
 * Finds the parcel at a position in a named or current region, fetches that parcel's land resource
 * report and returns the requested fields of each object in it as CSV strings. The agent must be
 * an estate manager in that region. Two lookups feed the result. The parcel found at the position
 * supplies the local ID that picks the right entry out of the report, and the remote parcel UUID
 * for the same position is what the resource request is keyed on. The reply comes back through a
 * callback that races a timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Messages;
using OpenMetaverse.Types;

namespace Corrade.Commands.ParcelCommands;

public class GetParcelObjectsResourceDetailData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetParcelObjectsResourceDetailData()
    {
    }

    public GetParcelObjectsResourceDetailData(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The handler keeps _configuration pointing at whichever configuration object last raised
        // a change, and Dispose removes it again.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "getparcelobjectsresourcedetaildata";

    public override IEnumerable<string> Permissions => ["land"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // With no position argument, the agent's own position in its current simulator is used, so
        // the parcel it stands on is queried.
        if (!args.GetAs("position", out Vector3 position))
            position = _corrade.Self.SimPosition;
        var region = _corrade.Network.CurrentSim;
        // The name is matched without regard to case, and only against simulators the agent is
        // connected to. A name that matches none leaves region null, which leads to
        // RegionNotFound.
        if (args.GetAs("region", out string region_string))
            region = _corrade.Network.Simulators.FirstOrDefault(s =>
                string.Equals(s.Name, region_string, StringComparison.OrdinalIgnoreCase));
        if (region == null)
            throw new CommandException(Error.RegionNotFound);
        if (!region.IsEstateManager)
            throw new CommandException(Error.NoEstatePowersForCommand);
        var getParcelAtPosition =
            await Services.GetParcelAtPosition(_corrade, region, position, millisecondsTimeout, _cancellationToken);
        // Item1 reports whether the lookup worked, and Item2 is the parcel whose LocalID later
        // selects the matching entry in the resource report.
        if (!getParcelAtPosition.Item1)
            throw new CommandException(Error.CouldNotFindParcel);
        var parcelID =
            await _corrade.Parcels.RequestRemoteParcelIDAsync(position, region.Handle, region.ID, _cancellationToken);
        if (parcelID == UUID.Zero)
            throw new CommandException(Error.CouldNotFindParcel);
        // Whichever of the callback or the timeout calls TrySetResult first decides the outcome,
        // and the later call has no effect.
        var resourcesCompletionSource = new TaskCompletionSource<bool>();
        LandResourcesInfo landResourcesInfo = null;

        void LandResourcesCallback(bool success, LandResourcesInfo info)
        {
            landResourcesInfo = info;
            resourcesCompletionSource.TrySetResult(success);
        }

        _corrade.Parcels.GetParcelResources(parcelID, true, LandResourcesCallback);
        // The continuation runs whether the delay completes or is cancelled, so cancelling the
        // token also ends the wait with false. Passing CancellationToken.None keeps the
        // continuation from being skipped.
        _ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(
            _ => resourcesCompletionSource.TrySetResult(false), CancellationToken.None);
        if (!await resourcesCompletionSource.Task)
        {
            // A false result that came from cancellation surfaces as OperationCanceledException
            // instead of a command error.
            _cancellationToken.ThrowIfCancellationRequested();
            throw new CommandException(Error.CouldNotGetLandResources);
        }

        var parcel =
            landResourcesInfo.Parcels.FirstOrDefault(o => o.LocalID.Equals(getParcelAtPosition.Item2.LocalID));
        if (parcel == null)
            throw new CommandException(Error.CouldNotGetParcelResources);
        // With no data argument, an empty field list is handed to the serializer.
        if (!args.GetAs("data", out CSV data))
            data = [];
        // Each object yields its own CSV strings, and these are flattened in the order the report
        // lists the objects.
        foreach (var o in parcel.Objects.SelectMany(@object =>
                     ScriptSerializer.ObjectToCSV(@object, data)))
            yield return o;
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }
}
