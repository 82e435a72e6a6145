using OpenMetaverse;

namespace Corrade.Constants;

// pending: owned by issue 8
/// <summary>
/// The grid's building constants.
/// </summary>
public static partial class Grid
{
    public static class PRIMITIVES
    {
        /// <summary>
        /// The size of a new primitive, in metres.
        /// </summary>
        public static readonly Vector3 DEFAULT_NEW_PRIMITIVE_SCALE = new(0.5f, 0.5f, 0.5f);
    }
}
