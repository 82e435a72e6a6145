using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Grid;

public static partial class Helpers
{
    /// <summary>
    /// Downloads the asset of an item inside an object (a task); null when the grid does not give
    /// it in time.
    /// </summary>
    public static async Task<byte[]> GetAssetData(Corrade corrade, CorradeConfiguration.Group group, UUID asset,
        UUID item, UUID task, UUID owner, AssetType type, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var taskCompletionSource = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        corrade.Assets.RequestInventoryAsset(asset, item, task, owner, type, true,
            (success, data) => taskCompletionSource.TrySetResult(success ? data : null));
        var timeout = Task.Delay(millisecondsTimeout, cancellationToken);
        return await Task.WhenAny(taskCompletionSource.Task, timeout) == taskCompletionSource.Task
            ? taskCompletionSource.Task.Result
            : null;
    }
}
