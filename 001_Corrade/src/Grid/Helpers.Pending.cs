using OpenMetaverse;

namespace Corrade.Grid;

// pending: owned by issue 5
public static partial class Helpers
{
    /// <summary>
    /// Whether the grid is Second Life; the stand-in grid is not.
    /// </summary>
    public static bool IsSecondLife(this GridClient client)
    {
        return false;
    }
}
