using System.Collections.Generic;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Constants
{
    /// <summary>
    /// Values of the grid the commands build with.
    /// </summary>
    public static partial class Grid
    {
        /// <summary>
        /// The shapes a new primitive can take, by name: a profile swept along a path.
        /// </summary>
        public static readonly IDictionary<string, Primitive.ConstructionData> PRIMITIVE_BODIES =
            new Dictionary<string, Primitive.ConstructionData>
            {
                { "cube", OBJECTS.PRIMTIVE_BODIES.CUBE },
                { "prism", Body(ProfileCurve.EqualTriangle, PathCurve.Line) },
                { "pyramid", Body(ProfileCurve.Square, PathCurve.Line) with { PathScaleX = 0f, PathScaleY = 0f } },
                { "tetrahedron", Body(ProfileCurve.EqualTriangle, PathCurve.Line) with { PathScaleX = 0f, PathScaleY = 0f } },
                { "cylinder", Body(ProfileCurve.Circle, PathCurve.Line) },
                { "hemicylinder", Body(ProfileCurve.Circle, PathCurve.Line) with { ProfileEnd = 0.5f } },
                { "cone", Body(ProfileCurve.Circle, PathCurve.Line) with { PathScaleX = 0f, PathScaleY = 0f } },
                { "hemicone", Body(ProfileCurve.Circle, PathCurve.Line) with { PathScaleX = 0f, PathScaleY = 0f, ProfileEnd = 0.5f } },
                { "sphere", Body(ProfileCurve.HalfCircle, PathCurve.Circle) },
                { "hemisphere", Body(ProfileCurve.HalfCircle, PathCurve.Circle) with { PathEnd = 0.5f } },
                { "torus", Body(ProfileCurve.Circle, PathCurve.Circle) with { PathScaleY = 0.25f } },
                { "tube", Body(ProfileCurve.Square, PathCurve.Circle) with { PathScaleY = 0.25f } },
                { "ring", Body(ProfileCurve.EqualTriangle, PathCurve.Circle) with { PathScaleY = 0.25f } }
            };

        private static Primitive.ConstructionData Body(ProfileCurve profile, PathCurve path)
        {
            return new Primitive.ConstructionData
            {
                PCode = PCode.Primitive, Material = Material.Wood, ProfileCurve = profile, PathCurve = path,
                ProfileEnd = 1f, PathEnd = 1f, PathScaleX = 1f, PathScaleY = 1f, PathRevolutions = 1f
            };
        }

        public static class OBJECTS
        {
            public static class PRIMTIVE_BODIES
            {
                public static readonly Primitive.ConstructionData CUBE = Body(ProfileCurve.Square, PathCurve.Line);
            }
        }

        public static class PRIMITIVES
        {
            /// <summary>
            /// The size of a new primitive, in metres.
            /// </summary>
            public static readonly Vector3 DEFAULT_NEW_PRIMITIVE_SCALE = new(0.5f, 0.5f, 0.5f);
        }
    }
}
