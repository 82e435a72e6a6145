using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// Uploads new text for a script inside an object, which the grid compiles and, if asked and
    /// it compiled, sets running; false when the grid does not take it in time.
    /// </summary>
    public static async Task<(bool Updated, bool Compiled, List<string> Messages, UUID Asset)> UpdateTaskScript(
        this Corrade corrade, byte[] data, UUID item, UUID task, bool mono, bool run, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        var taskCompletionSource =
            new TaskCompletionSource<(bool, bool, List<string>, UUID)>(TaskCreationOptions.RunContinuationsAsynchronously);
        corrade.Inventory.RequestUpdateScriptTask(data, item, task, mono, run,
            (completed, status, compiled, messages, itemID, assetID) =>
                taskCompletionSource.TrySetResult((completed, compiled, messages, assetID)));
        var timeout = Task.Delay(millisecondsTimeout, cancellationToken);
        return await Task.WhenAny(taskCompletionSource.Task, timeout) == taskCompletionSource.Task
            ? taskCompletionSource.Task.Result
            : (false, false, null, UUID.Zero);
    }
}
