using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

/// <summary>
/// The avatars around the agent, other agents' profiles and the regions of the grid map.
/// </summary>
public static partial class Services
{
    /// <summary>
    /// The avatars of the current region within the range of the agent.
    /// </summary>
    public static IEnumerable<Avatar> GetAvatars(this GridClient client, float range,
        CancellationToken cancellationToken)
    {
        if (client.Network.CurrentSim is not { } simulator) return [];
        return simulator.ObjectsAvatars.Copy().Values
            .Where(avatar => Vector3.Distance(avatar.Position, client.Self.SimPosition) <= range);
    }

    /// <summary>
    /// The agent's own notes about another agent.
    /// </summary>
    public static async Task<(bool, string)> GetAvatarNotes(this Corrade corrade, UUID agentUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<AvatarNotesReplyEventArgs, string>(
            handler => corrade.Avatars.AvatarNotesReply += handler,
            handler => corrade.Avatars.AvatarNotesReply -= handler,
            () => corrade.Avatars.RequestAvatarNotes(agentUUID),
            args => (args.AvatarID == agentUUID, args.Notes),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// The picks of an agent's profile, by key and name.
    /// </summary>
    public static async Task<(bool, Dictionary<UUID, string>)> GetAvatarPicks(this Corrade corrade, UUID agentUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<AvatarPicksReplyEventArgs, Dictionary<UUID, string>>(
            handler => corrade.Avatars.AvatarPicksReply += handler,
            handler => corrade.Avatars.AvatarPicksReply -= handler,
            () => corrade.Avatars.RequestAvatarPicks(agentUUID),
            args => (args.AvatarID == agentUUID, args.Picks),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// The classifieds of an agent's profile, by key and name.
    /// </summary>
    public static async Task<(bool, ConcurrentDictionary<UUID, string>)> GetAvatarClassifieds(this Corrade corrade,
        UUID agentUUID, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<AvatarClassifiedReplyEventArgs, ConcurrentDictionary<UUID, string>>(
            handler => corrade.Avatars.AvatarClassifiedReply += handler,
            handler => corrade.Avatars.AvatarClassifiedReply -= handler,
            () => corrade.Avatars.RequestAvatarClassified(agentUUID),
            args => (args.AvatarID == agentUUID, new ConcurrentDictionary<UUID, string>(args.Classifieds)),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// A region of the grid map by name.
    /// </summary>
    public static async Task<(bool, GridRegion)> GetGridRegion(this Corrade corrade, string regionName,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (found, region) = await Request<GridRegionEventArgs, GridRegion>(
            handler => corrade.Grid.GridRegion += handler,
            handler => corrade.Grid.GridRegion -= handler,
            () => corrade.Grid.RequestMapRegion(regionName),
            args => (string.Equals(args.Region.Name, regionName, StringComparison.OrdinalIgnoreCase), args.Region),
            millisecondsTimeout, cancellationToken);
        // The region cache keeps every region the grid named, and tells of each new one.
        if (found && corrade.RegionCache is not null)
            await corrade.RegionCache.Add(region.Name, region.RegionHandle, region.RegionID);
        return (found, region);
    }
}
