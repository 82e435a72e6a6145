using System;
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse;

namespace Corrade.Constants
{
    /// <summary>
    /// Tables of the grid's vocabulary.
    /// </summary>
    public static partial class Grid
    {
        /// <summary>
        /// The group powers by the names that commands take and return.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, GroupPowers> GROUP_POWERS = Enum.GetValues<GroupPowers>()
            .ToDictionary(power => power.ToString(), power => power);
    }
}
