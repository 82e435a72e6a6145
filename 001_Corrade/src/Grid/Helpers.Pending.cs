using OpenMetaverse;

namespace Corrade.Grid;

// pending: owned by issue 5 (IsSecondLife)
public static partial class Helpers
{
    /// <summary>
    /// Whether the agent is logged in to Second Life rather than another grid.
    /// </summary>
    public static bool IsSecondLife(this GridClient client)
    {
        return client.Network.Connected && client.Network.LoginMessage is { } message &&
               message.Contains("Second Life");
    }
}
