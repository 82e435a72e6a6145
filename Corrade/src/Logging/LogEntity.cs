/*
 * Two-member enum; Corrade is declared first, so it is zero and the default.
 */
namespace Corrade.Logging;

public enum LogEntity
{
    Corrade,
    OpenMetaverse
}
