using OpenMetaverse;

namespace Corrade.Grid;

// pending: owned by issue 5
public static partial class Helpers
{
    /// <summary>
    /// True on Second Life's own grid, whose building limits the commands check; the stand-in grid
    /// is not.
    /// </summary>
    public static bool IsSecondLife(this GridClient client)
    {
        return false;
    }
}
