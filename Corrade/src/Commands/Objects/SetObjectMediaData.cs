/*
 * Implements the "setobjectmediadata" command, which changes the media settings of a single face
 * of an object in world. It finds the object and its simulator, then fetches the media entries for
 * every face. A callback completes a TaskCompletionSource, which races against a timeout. The CSV
 * "data" is merged into the chosen face's entry, and the whole array is sent back so the other
 * faces keep the values that were fetched. Configuration changes are tracked through
 * PropertyChanged until Dispose unsubscribes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Objects;

/// <summary>
///     Sets the face's media data.
/// </summary>
public class SetObjectMediaData : Command
{
    private readonly CancellationToken _cancellationToken;

    // These may be updated over time
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public SetObjectMediaData()
    {
        // no-op
    }

    public SetObjectMediaData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;

        base.Dispose(disposing);
    }

    public override string Name => "setobjectmediadata";

    public override IEnumerable<string> Permissions => new[] { "interact" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // A missing "data" argument becomes an empty CSV instead of raising an error.
        if (!args.GetAs("data", out CSV data))
            data = new CSV();

        var range = args.GetAs("range", out float r) ? r : _corrade.Self.Movement.Camera.Far;

        if (!args.GetAs("item", out string itemNameOrUUID))
            throw new CommandException(Error.NoItemSpecified);

        var (found, primitive) = await Grid.Services.FindObject(_corrade, itemNameOrUUID, range,
            millisecondsTimeout, _cancellationToken);

        if (!found)
            throw new CommandException(Error.ObjectNotFound);

        var region = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle == primitive.RegionHandle);
        if (region is null)
            throw new CommandException(Error.RegionNotFound);

        // The face index is required here. Its range can only be checked once the media array is
        // known, inside the callback.
        if (!args.GetAs("face", out int face))
            throw new CommandException(Error.InvalidFaceSpecified);

        MediaEntry[] faceMediaEntries = null;
        // Bridges the callback into an await. A true result means the media arrived, and false
        // means the timeout fired first.
        var taskCompletionSource = new TaskCompletionSource<bool>();
        _corrade.Objects.RequestObjectMedia(primitive.ID, region, (succeeded, version, faceMedia) =>
        {
            if (!succeeded)
            {
                taskCompletionSource.TrySetException(new CommandException(Error.CouldNotRetrieveObjectMedia));
                return;
            }

            // The index is bounded by the returned array. For example, an object with 3 entries
            // accepts faces 0 to 2, while face 3 or -1 fails.
            if (face < 0 || face >= faceMedia.Length)
            {
                taskCompletionSource.TrySetException(new CommandException(Error.InvalidFaceSpecified));
                return;
            }

            // The array is stored before TrySetResult, so it is already set when the awaiting code
            // resumes.
            faceMediaEntries = faceMedia;
            taskCompletionSource.TrySetResult(true);
        });
        // The continuation runs however the delay ends, including on cancellation, and then sets
        // false. Because every setter is a Try call, whichever outcome arrives first wins.
        Task.Delay(millisecondsTimeout, _cancellationToken)
            .ContinueWith(task => taskCompletionSource.TrySetResult(false), CancellationToken.None);

        // Awaiting rethrows any CommandException set by the callback. A false result, from a
        // timeout or cancellation, is reported as a retrieval failure.
        if (!await taskCompletionSource.Task)
            throw new CommandException(Error.CouldNotRetrieveObjectMedia);

        // Only the entry at the requested face is rebuilt, from its current value and the CSV
        // fields.
        faceMediaEntries[face] = ScriptSerializer.ObjectFromCSV(faceMediaEntries[face], data);

        // The full array is sent, so the faces that were not touched are written back unchanged.
        _corrade.Objects.UpdateObjectMedia(
            primitive.ID,
            faceMediaEntries,
            region
        );

        yield break;
    }

    /// <summary>
    ///     Update the configuration.
    /// </summary>
    ///
    /// <param name="sender">The intended listener.</param>
    /// <param name="e">Description of an event.</param>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
