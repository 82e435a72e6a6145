// pending: owned by issue 9 (avatars)
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// An agent's picks, by key and name.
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
    /// An agent's classifieds, by key and name.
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
}
