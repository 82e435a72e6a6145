using System.Text.RegularExpressions;

namespace Corrade.Constants
{
    /// <summary>
    ///     RLV constants.
    /// </summary>
    public static partial class RLV
    {
        /// <summary>
        ///     One RLV command: an optional leading @, the behaviour, an optional :option and =param.
        /// </summary>
        public static readonly Regex RLVRegEx =
            new(@"^@?(?<behaviour>[^:=]+)(:(?<option>[^=]*))?=(?<param>.*)$", RegexOptions.Compiled);
    }
}
