using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// Fills in the profile and interests of each avatar as the grid answers them; an avatar whose
    /// answer does not come in time keeps what it had.
    /// </summary>
    public static async Task UpdateAvatars(this Corrade corrade, int millisecondsTimeout, IEnumerable<Avatar> avatars,
        CancellationToken cancellationToken)
    {
        var wanted = avatars.GroupBy(avatar => avatar.ID).ToDictionary(group => group.Key, group => group.ToList());

        void Properties(object sender, AvatarPropertiesReplyEventArgs args)
        {
            if (!wanted.TryGetValue(args.AvatarID, out var found)) return;
            found.ForEach(avatar => avatar.ProfileProperties = args.Properties);
        }

        corrade.Avatars.AvatarPropertiesReply += Properties;
        try
        {
            await Task.WhenAll(wanted.Select(pair => Request<AvatarInterestsReplyEventArgs, bool>(
                handler => corrade.Avatars.AvatarInterestsReply += handler,
                handler => corrade.Avatars.AvatarInterestsReply -= handler,
                () => corrade.Avatars.RequestAvatarProperties(pair.Key),
                args =>
                {
                    if (args.AvatarID != pair.Key) return (false, false);
                    pair.Value.ForEach(avatar => avatar.ProfileInterests = args.Interests);
                    return (true, true);
                }, millisecondsTimeout, cancellationToken)));
        }
        finally
        {
            corrade.Avatars.AvatarPropertiesReply -= Properties;
        }
    }
}
