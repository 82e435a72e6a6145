using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

/// <summary>
/// Turns keys and handles into names by asking the grid.
/// </summary>
public static partial class Resolvers
{
    public static async Task<(bool, string)> AgentUUIDToName(this Corrade corrade, UUID agentUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (agentUUID == UUID.Zero) return (false, null);
        return await Services.Request<UUIDNameReplyEventArgs, string>(
            handler => corrade.Avatars.UUIDNameReply += handler,
            handler => corrade.Avatars.UUIDNameReply -= handler,
            () => corrade.Avatars.RequestAvatarNames([agentUUID]),
            args => args.Names.TryGetValue(agentUUID, out var name) ? (true, name) : (false, null),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// Names the agents that the grid knows within the time; unknown keys are left out.
    /// </summary>
    public static async Task<ConcurrentDictionary<UUID, string>> AgentUUIDToName(this Corrade corrade,
        int millisecondsTimeout, IEnumerable<UUID> agentUUIDs, CancellationToken cancellationToken)
    {
        var wanted = new HashSet<UUID>(agentUUIDs);
        var names = new ConcurrentDictionary<UUID, string>();
        if (wanted.Count == 0) return names;
        await Services.Request<UUIDNameReplyEventArgs, bool>(
            handler => corrade.Avatars.UUIDNameReply += handler,
            handler => corrade.Avatars.UUIDNameReply -= handler,
            () => corrade.Avatars.RequestAvatarNames(wanted.ToList()),
            args =>
            {
                foreach (var (id, name) in args.Names.Where(pair => wanted.Contains(pair.Key)))
                    names.TryAdd(id, name);
                return (names.Count == wanted.Count, true);
            },
            millisecondsTimeout, cancellationToken);
        return names;
    }

    public static async Task<(bool, string)> GroupUUIDToName(this Corrade corrade, UUID groupUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Services.Request<GroupNamesEventArgs, string>(
            handler => corrade.Groups.GroupNamesReply += handler,
            handler => corrade.Groups.GroupNamesReply -= handler,
            () => corrade.Groups.RequestGroupName(groupUUID),
            args => args.GroupNames.TryGetValue(groupUUID, out var name) ? (true, name) : (false, null),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// Blocks the calling thread until the grid names the region or the time runs out.
    /// </summary>
    public static (bool, string) RegionHandleToName(this Corrade corrade, ulong regionHandle,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return Services.Request<GridRegionEventArgs, string>(
                handler => corrade.Grid.GridRegion += handler,
                handler => corrade.Grid.GridRegion -= handler,
                () => corrade.Grid.RequestMapRegion(regionHandle),
                args => (args.Region.RegionHandle == regionHandle, args.Region.Name),
                millisecondsTimeout, cancellationToken)
            .GetAwaiter().GetResult();
    }
}
