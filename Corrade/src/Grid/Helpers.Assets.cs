using System.Threading;
using System.Threading.Tasks;
using Corrade.Commands;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Grid;

public static partial class Helpers
{
    /// <summary>
    /// Downloads the asset of an inventory item (a key or a path) or the asset keyed so.
    /// </summary>
    public static async Task<byte[]> GetAssetData(Corrade corrade, CorradeConfiguration.Group group, AssetType type,
        string item, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var assetUUID = await corrade.GetInventoryBase(item, millisecondsTimeout, cancellationToken) switch
        {
            InventoryItem inventoryItem => inventoryItem.AssetUUID,
            _ when UUID.TryParse(item, out var uuid) => uuid,
            _ => throw new CommandException(Error.InventoryItemNotFound)
        };
        var (downloaded, data) = await Services.Request<AssetDownloadedEventArgs, byte[]>(
            handler => corrade.Assets.AssetDownloaded += handler,
            handler => corrade.Assets.AssetDownloaded -= handler,
            () => corrade.Assets.RequestAsset(assetUUID, type, true),
            args => (args.AssetID == assetUUID, args.Data), millisecondsTimeout, cancellationToken);
        return downloaded && data is not null ? data : throw new CommandException(Error.FailedToDownloadAsset);
    }
}
