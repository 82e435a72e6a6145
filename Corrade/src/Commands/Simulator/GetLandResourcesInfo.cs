/*
 * A command that reports script memory and URL totals for a parcel. It picks a simulator (a named
 * region or the current one) and a position (given or the agent's own). It resolves the remote
 * parcel ID from them, then asks for the parcel's resources through a callback. The callback and a
 * timeout timer race to complete one TaskCompletionSource; the first result wins. On success it
 * yields four label/value pairs taken from the available and used summaries. Configuration
 * tracking and Dispose follow the same subscribe-and-replace pattern as the other simulator
 * commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse.Messages;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.SimulatorCommands;

public class GetLandResourcesInfo : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public GetLandResourcesInfo()
    {
    }

    public GetLandResourcesInfo(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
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

    public override string Name => nameof(GetLandResourcesInfo).ToLowerInvariant();

    public override IEnumerable<string> Permissions => new[] { "land" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // Set by the resource callback just before it completes the wait, so it is read only after
        // a true result.
        LandResourcesInfo landResourcesInfo = null;

        // Get the current simulator.
        var currentSim = _corrade.Network.CurrentSim;
        // The name is matched case-insensitively against connected simulators; an unknown name
        // yields null and fails below instead of falling back to the current simulator.
        if (args.GetAs("region", out string region))
        {
            currentSim = _corrade.Network.Simulators
                .FirstOrDefault(o => string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
        }

        if (currentSim == null)
        {
            throw new CommandException(Error.RegionNotFound);
        }

        // Get the position or use own.
        if (!args.GetAs("position", out OpenMetaverse.Vector3 position))
        {
            // The agent's own SimPosition is used even when a different region was named.
            position = _corrade.Self.SimPosition;
        }

        // Get the parcel ID.
        var parcelID = await _corrade.Parcels.RequestRemoteParcelIDAsync(position,
            currentSim.Handle, currentSim.ID, _cancellationToken);

        TaskCompletionSource<bool> parcelResourcesReceivedEvent = new TaskCompletionSource<bool>();
        _corrade.Parcels.GetParcelResources(parcelID, true,
            delegate(bool success, LandResourcesInfo info)
            {
                // Assigned before TrySetResult so the awaiting code sees the data once the task
                // completes.
                landResourcesInfo = info;
                // Trigger event.
                parcelResourcesReceivedEvent.TrySetResult(success);
            });

        // Setup a timeout for receiving the land resources and wait for the event to be triggered.
        _ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(
            _ => parcelResourcesReceivedEvent.TrySetResult(false),
            CancellationToken.None); // bogus, do not cancel

        // Wait for the event to fire.
        if (!await parcelResourcesReceivedEvent.Task)
        {
            throw new CommandException(Error.CouldNotGetLandResources);
        }

        // Output is flat and alternating, label then value, for example "UsedURLs" followed by the
        // used URL count as text.
        yield return "AvailableMemory";
        yield return landResourcesInfo.SummaryAvailable["memory"].ToString();
        yield return "UsedMemory";
        yield return landResourcesInfo.SummaryUsed["memory"].ToString();
        yield return "AvailableURLs";
        yield return landResourcesInfo.SummaryAvailable["urls"].ToString();
        yield return "UsedURLs";
        yield return landResourcesInfo.SummaryUsed["urls"].ToString();
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The stored configuration becomes whichever instance raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
