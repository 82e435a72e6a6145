/*
 * Implements the "setobjectgroup" command, which needs the "interact" permission and changes the
 * group of an object in world. It resolves the target group, finds the object by name or UUID
 * within a range, and picks the connected simulator whose handle matches the object's region. It
 * then asks that simulator to set the group. It yields no output, and each failure is thrown as a
 * CommandException.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Objects;

/// <summary>
///     Sets the object's group.
/// </summary>
public class SetObjectGroup : Command
{
    /// <summary>
    /// Passed to both the group resolution and the object search so that they can be cancelled.
    /// </summary>
    private readonly CancellationToken _cancellationToken;

    // These may be updated over time
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public SetObjectGroup()
    {
        // no-op
    }

    public SetObjectGroup(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;

        // Keeps _configuration current while the command lives; Dispose removes this handler
        // again.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves _configuration null, so this check stops Dispose
        // from touching a missing subscription.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;

        base.Dispose(disposing);
    }

    public override string Name => "setobjectgroup";

    public override IEnumerable<string> Permissions => new[] { "interact" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);

        // When "range" is absent or does not parse as a float, the search reaches as far as the
        // agent's camera far distance.
        var range = args.GetAs("range", out float r) ? r : _corrade.Self.Movement.Camera.Far;

        if (!args.GetAs("item", out string itemNameOrUUID))
            throw new CommandException(Error.NoItemSpecified);

        var (found, primitive) = await Grid.Services.FindObject(_corrade, itemNameOrUUID, range,
            millisecondsTimeout, _cancellationToken);

        if (!found)
            throw new CommandException(Error.ObjectNotFound);

        // Yields null when the agent holds no connection to the region that contains the object.
        var region = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle == primitive.RegionHandle);
        if (region is null)
            throw new CommandException(Error.RegionNotFound);

        // The object is addressed by its region-local ID in a one-element list. No reply is
        // awaited, so the command succeeds once the request is sent.
        _corrade.Objects.SetObjectsGroup(region,
            new List<uint> { primitive.LocalID },
            groupUUID);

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
        // Replaces the stored configuration with the instance that raised the event; the event
        // arguments are ignored.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
