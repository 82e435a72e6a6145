using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Resolvers
{
    /// <summary>
    /// Names the groups that the grid knows within the time; unknown keys are left out.
    /// </summary>
    public static async Task<ConcurrentDictionary<UUID, string>> GroupUUIDToName(this Corrade corrade,
        int millisecondsTimeout, IEnumerable<UUID> groupUUIDs, CancellationToken cancellationToken)
    {
        var wanted = new HashSet<UUID>(groupUUIDs);
        var names = new ConcurrentDictionary<UUID, string>();
        if (wanted.Count == 0) return names;
        await Services.Request<GroupNamesEventArgs, bool>(
            handler => corrade.Groups.GroupNamesReply += handler,
            handler => corrade.Groups.GroupNamesReply -= handler,
            () =>
            {
                foreach (var groupUUID in wanted) corrade.Groups.RequestGroupName(groupUUID);
            },
            args =>
            {
                foreach (var (id, name) in args.GroupNames.Where(pair => wanted.Contains(pair.Key)))
                    names.TryAdd(id, name);
                return (names.Count == wanted.Count, true);
            },
            millisecondsTimeout, cancellationToken);
        return names;
    }
}
