using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;
using Corrade.Constants;
using static Corrade.Helpers.ExtensionMethods;
using CSV = Corrade.Serialization.CSV;

namespace Corrade.Commands.Objects;

/// <summary>
/// Lists objects selected by the "entity" argument, refreshes their details and yields the fields
/// named in "data" as CSV lines. Range defaults to the camera's far distance and position to the
/// bot's own position.
/// </summary>
public class GetObjectsData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public GetObjectsData()
    {
    }

    public GetObjectsData(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log,
        CancellationToken cancellationToken)
        : base(
            corrade,
            configuration,
            log,
            cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor never sets the configuration, so it may be null here.
        // Unsubscribing stops the configuration's event from keeping this command reachable.
        if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "getobjectsdata";

    public override IEnumerable<string> Permissions => [ "interact" ];

    /// <summary>
    /// Swaps in the instance that raised the change, so later reads use the updated configuration.
    /// </summary>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e) =>
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;

    /// <summary>
    ///     Gets information about objects (primitives) in Second Life.
    /// </summary>
    /// <param name="group">the group initiating the request</param>
    /// <param name="args">Corrade arguments that control the outcome</param>
    /// <param name="millisecondsTimeout">
    ///     the time in milliseconds after which a request for data is
    ///     to be considered lost
    /// </param>
    /// <returns>a IEnumerable containing the definitions selected via FLAGS</returns>
    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        // Get the data fields
        if (!args.GetAs("data", out CSV headers)) headers = new CSV();
        // Get the range
        if (!args.GetAs("range", out float range)) range = _corrade.Self.Movement.Camera.Far;
        // Get the position
        if (!args.GetAs("position", out Vector3 position)) position = _corrade.Self.SimPosition;

        // Set the default simulator to scan to the current simulator
        var simulator = _corrade.Network.CurrentSim;
        // If a region has been specified then override.
        if (args.GetAs("region", out string region))
            simulator = _corrade.Network.Simulators.FirstOrDefault(sim =>
                string.Equals(sim.Name, region, StringComparison.OrdinalIgnoreCase));
        // Null when a named region is not among the connected simulators.
        if (simulator is null) throw new CommandException(Error.RegionNotFound);

        // Get the entity type
        args.GetAs("entity", out string entityTypeData);

        // Every match is collected before any refresh, so the update below receives the whole set
        // in one call.
        var primitives = new List<Primitive>();
        // A missing "entity" argument leaves this null, which falls through to the default case
        // and reports an unknown entity.
        switch (entityTypeData)
        {
            case "range":
                foreach (var primitive in GetRangeObjects(_corrade, range, _cancellationToken))
                    primitives.Add(primitive);
                break;
            case "world":
                foreach (var primitive in GetWorldObjects(_corrade, range, _cancellationToken))
                    primitives.Add(primitive);
                break;
            case "region":
                foreach (var primitive in GetRegionObjects(_corrade, simulator, range, _cancellationToken))
                    primitives.Add(primitive);
                break;
            case "parcel":
                await foreach (var primitive in GetParcelObjects(_corrade, simulator, position, millisecondsTimeout,
                                   _cancellationToken))
                    primitives.Add(primitive);
                break;
            case "avatar":
                var agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
                foreach (var primitive in GetAvatarObjects(_corrade, agentUUID, range, _cancellationToken))
                    primitives.Add(primitive);
                break;
            default:
                throw new CommandException(Error.UnknownEntity);
        }

        // Each refreshed primitive can produce more than one CSV line; with no "data" argument an
        // empty header set is passed.
        await foreach (var primitive in _corrade.UpdatePrimitives(millisecondsTimeout, primitives, _cancellationToken))
        foreach (var line in ScriptSerializer.ObjectToCSV(primitive, headers))
            yield return line;
    }

    private static IEnumerable<Primitive> GetAvatarObjects(GridClient corrade, UUID agentUUID, float range,
        CancellationToken cancellationToken)
    {
        // Get the avatar
        var avatar = corrade.GetAvatars(range, cancellationToken)
            .FirstOrDefault(c => c.ID.Equals(agentUUID));
        // The avatar must be within range; an avatar that exists but is farther away is reported
        // as not in range.
        if (avatar is null)
            throw new CommandException(Error.AvatarNotInRange);

        // Find all objects that ar child prims of this avatar
        foreach (var primitive in corrade.GetObjects(range, cancellationToken))
            if (primitive.ParentID == avatar.LocalID)
                yield return primitive;
    }

    /// <summary>
    /// Only root prims are yielded; child prims of a link set are skipped.
    /// </summary>
    private static async IAsyncEnumerable<Primitive> GetParcelObjects(
        Corrade corrade, Simulator simulator, Vector3 position, int servicesTimeout,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Find all objects on this parcel.
        var (success, parcel) = await corrade
            .GetParcelAtPosition(simulator, position, servicesTimeout, cancellationToken);
        // On failure the parcel is unusable, so the command stops rather than listing nothing.
        if (!success)
            throw new CommandException(Error.CouldNotFindParcel);

        await foreach (var primitive in corrade.GetPrimitives(parcel.LocalID, servicesTimeout, cancellationToken))
        {
            if (primitive.ParentID != 0) continue;
            yield return primitive;
        }
    }

    /// <summary>
    /// Yields prims in the given simulator that are either attached to an in-range avatar or
    /// unattached roots. Prims whose parent is another prim are left out.
    /// </summary>
    private static IEnumerable<Primitive> GetRegionObjects(GridClient corrade, Simulator simulator, float range,
        CancellationToken cancellationToken)
    {
        // Find all avatars on this region that are in the range
        var enumerableAvatars = corrade.GetAvatars(range, cancellationToken).ToArray();
        // Find all objects on this region that are also in the range
        foreach (var primitive in corrade.GetObjects(range, cancellationToken))
            if (primitive.RegionHandle == simulator.Handle)
            {
                // Search all avatars in the range and give those objects that are attached
                foreach (var avatar in enumerableAvatars)
                    if (primitive.ParentID == avatar.LocalID)
                        yield return primitive;
                // Local IDs of avatars are nonzero, so a prim is not yielded by both this check
                // and the avatar loop.
                if (primitive.ParentID == 0) yield return primitive;
            }
    }

    private static IEnumerable<Primitive> GetWorldObjects(GridClient corrade, float range,
        CancellationToken cancellationToken)
    {
        // Return all objects that are not attached in the child of another prim
        foreach (var primitive in corrade.GetObjects(range, cancellationToken))
        {
            // Attachments and child prims both have a nonzero parent, so only free-standing roots
            // remain.
            if (primitive.ParentID != 0) continue;
            yield return primitive;
        }
    }

    /// <summary>
    /// Same selection as for a region, but across every simulator within range.
    /// </summary>
    private static IEnumerable<Primitive> GetRangeObjects(GridClient corrade, float range,
        CancellationToken cancellationToken)
    {
        // Find all avatars in the range
        var enumerableAvatars = corrade.GetAvatars(range, cancellationToken).ToArray();
        // Search all objects in range and
        foreach (var primitive in corrade.GetObjects(range, cancellationToken))
        {
            // Find all attached objects
            foreach (var avatar in enumerableAvatars)
                if (primitive.ParentID == avatar.LocalID)
                    yield return primitive;
            // Add all non-attached objects directly
            if (primitive.ParentID == 0)
                yield return primitive;
        }
    }
}
