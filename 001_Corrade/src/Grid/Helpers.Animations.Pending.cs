using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;

namespace Corrade.Grid;

// pending: owned by issue 7 (animations)
public static partial class Helpers
{
    /// <summary>
    /// Stops every animation the agent plays when the command asks for it with "deanimate".
    /// </summary>
    public static Task Deanimate(this ScriptInput args, Corrade corrade, CancellationToken cancellationToken)
    {
        if (!args.GetAs("deanimate", out bool deanimate) || !deanimate) return Task.CompletedTask;
        foreach (var animation in corrade.Self.SignaledAnimations.Keys.ToList())
            corrade.Self.AnimationStop(animation, true);
        return Task.CompletedTask;
    }
}
