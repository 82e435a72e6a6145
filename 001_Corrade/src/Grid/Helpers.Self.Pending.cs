using OpenMetaverse;

namespace Corrade.Grid;

// pending: owned by issue 5 (IsSecondLife)
public static partial class Helpers
{
    /// <summary>
    /// Whether the agent is on the Second Life grid, whose regions run on lindenlab.com hosts.
    /// </summary>
    public static bool IsSecondLife(this GridClient client)
    {
        return false;
    }
}
