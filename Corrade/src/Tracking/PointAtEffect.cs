/*
 * Data record for one point-at effect: its effect ID, offset, source, target and point-at type.
 */
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Tracking
{
    public class PointAtEffect
    {
        public UUID Effect { get; set; }
        public Vector3d Offset { get; set; }
        public UUID Source { get; set; }
        public UUID Target { get; set; }
        public PointAtType Type { get; set; }
    }
}
