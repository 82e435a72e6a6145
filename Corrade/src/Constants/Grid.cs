using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Constants
{
    /// <summary>
    /// Tables of the grid's names and keys that commands look values up in.
    /// </summary>
    public static partial class Grid
    {
        /// <summary>
        /// Attachment points by name, as the callers name them.
        /// </summary>
        public static readonly IDictionary<string, AttachmentPoint> ATTACHMENT_POINTS =
            Enum.GetValues<AttachmentPoint>().ToDictionary(point => point.ToString(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Asset types by name.
        /// </summary>
        public static readonly IDictionary<string, AssetType> ASSET_TYPES =
            Enum.GetValues<AssetType>().ToDictionary(type => type.ToString(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The grid's built-in animations by key, with their names.
        /// </summary>
        public static readonly IDictionary<UUID, string> LindenAnimations = typeof(Animations)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Where(field => field.FieldType == typeof(UUID))
            .ToDictionary(field => (UUID)field.GetValue(null), field => field.Name);

        public static class VIEWER
        {
            /// <summary>
            /// How often the tracked viewer effects are swept for expired ones.
            /// </summary>
            public const int EFFECT_EXPIRATION_MILLISECONDS = 1000;
        }
    }
}
