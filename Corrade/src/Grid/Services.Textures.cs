using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Grid;

public static partial class Services
{
    /// <summary>
    /// Downloads a texture from the grid's asset store.
    /// </summary>
    public static async Task<(bool, byte[])> DownloadTexture(Corrade corrade, UUID texture, int millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        var (downloaded, data) = await Request<AssetDownloadedEventArgs, byte[]>(
            handler => corrade.Assets.AssetDownloaded += handler,
            handler => corrade.Assets.AssetDownloaded -= handler,
            () => corrade.Assets.RequestAsset(texture, AssetType.Texture, true),
            args => (args.AssetID == texture, args.Data), millisecondsTimeout, cancellationToken);
        return (downloaded && data is not null, data);
    }
}
