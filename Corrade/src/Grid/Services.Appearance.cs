using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// Bakes the agent's appearance anew; false when the grid refuses or does not answer.
    /// </summary>
    public static async Task<bool> Rebake(this Corrade corrade, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        var (replied, success) = await Request<AppearanceSetEventArgs, bool>(
            handler => corrade.Appearance.AppearanceSet += handler,
            handler => corrade.Appearance.AppearanceSet -= handler,
            () => corrade.Appearance.RequestSetAppearance(true),
            args => (true, args.Success), millisecondsTimeout, cancellationToken);
        return replied && success;
    }
}
