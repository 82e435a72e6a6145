using System;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// Uploads the data as a new asset and makes an item of it in the folder for its type; on
    /// failure the error tells why.
    /// </summary>
    public static async Task<(bool Succeeded, UUID Item, UUID Asset, Exception Error)> CreateItemFromAsset(
        Corrade corrade, byte[] data, AssetType assetType, Permissions permissions, string name, string description,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var inventoryType = assetType switch
        {
            AssetType.Texture => InventoryType.Texture,
            AssetType.Sound or AssetType.SoundWAV => InventoryType.Sound,
            AssetType.Animation => InventoryType.Animation,
            AssetType.Mesh => InventoryType.Mesh,
            _ => InventoryType.Unknown
        };
        var taskCompletionSource =
            new TaskCompletionSource<(bool, UUID, UUID, Exception)>(TaskCreationOptions.RunContinuationsAsynchronously);
        corrade.Inventory.RequestCreateItemFromAsset(data, name, description, assetType, inventoryType,
            corrade.Inventory.FindFolderForType(assetType), permissions,
            (success, status, itemID, assetID) => taskCompletionSource.TrySetResult(
                (success, itemID, assetID, success ? null : new InvalidOperationException(status))));
        var timeout = Task.Delay(millisecondsTimeout, cancellationToken);
        return await Task.WhenAny(taskCompletionSource.Task, timeout) == taskCompletionSource.Task
            ? taskCompletionSource.Task.Result
            : (false, UUID.Zero, UUID.Zero, new TimeoutException());
    }
}
