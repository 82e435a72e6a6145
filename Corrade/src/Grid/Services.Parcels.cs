using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

/// <summary>
/// Requests about the parcels and the terrain of a region.
/// </summary>
public static partial class Services
{
    private static int _parcelSequence;

    /// <summary>
    /// The parcel at a position of the region.
    /// </summary>
    public static async Task<(bool, Parcel)> GetParcelAtPosition(this Corrade corrade, Simulator simulator,
        Vector3 position, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var sequenceID = Interlocked.Increment(ref _parcelSequence);
        return await Request<ParcelPropertiesEventArgs, Parcel>(
            handler => corrade.Parcels.ParcelProperties += handler,
            handler => corrade.Parcels.ParcelProperties -= handler,
            () => corrade.Parcels.RequestParcelProperties(simulator, position.Y, position.X, position.Y, position.X,
                sequenceID, false),
            args => (args.Simulator == simulator && args.SequenceID == sequenceID, args.Parcel),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// Downloads every parcel of the region into the simulator's parcels and parcel map.
    /// </summary>
    public static async Task<bool> RequestAllSimParcels(this Corrade corrade, Simulator simulator,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (downloaded, _) = await Request<SimParcelsDownloadedEventArgs, bool>(
            handler => corrade.Parcels.SimParcelsDownloaded += handler,
            handler => corrade.Parcels.SimParcelsDownloaded -= handler,
            () => corrade.Parcels.RequestAllSimParcels(simulator),
            args => (args.Simulator == simulator, true),
            millisecondsTimeout, cancellationToken);
        return downloaded;
    }

    public static async Task<(bool, float)> GetParcelDwell(this Corrade corrade, Simulator simulator, int localID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<ParcelDwellReplyEventArgs, float>(
            handler => corrade.Parcels.ParcelDwellReply += handler,
            handler => corrade.Parcels.ParcelDwellReply -= handler,
            () => corrade.Parcels.RequestDwell(simulator, localID),
            args => (args.LocalID == localID, args.Dwell),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// The directory's information on the parcel with the key.
    /// </summary>
    public static async Task<(bool, ParcelInfo)> GetParcelInfo(this Corrade corrade, UUID parcelUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        return await Request<ParcelInfoReplyEventArgs, ParcelInfo>(
            handler => corrade.Parcels.ParcelInfoReply += handler,
            handler => corrade.Parcels.ParcelInfoReply -= handler,
            () => corrade.Parcels.RequestParcelInfo(parcelUUID),
            args => (args.Parcel.ID == parcelUUID, args.Parcel),
            millisecondsTimeout, cancellationToken);
    }

    /// <summary>
    /// Sends the parcel's access or ban list (or both) as it should be; false when it could not be
    /// sent.
    /// </summary>
    public static bool UpdateParcelAccessList(this Corrade corrade, Simulator simulator, int localID,
        AccessList accessList, List<ParcelManager.ParcelAccessEntry> entries)
    {
        return corrade.Parcels.UpdateParcelAccessList(simulator, localID, accessList, entries);
    }

    /// <summary>
    /// The terrain heights of the metre points in the box between the corners, row by row from the
    /// south-west.
    /// </summary>
    public static IEnumerable<float> GetTerrainHeight(Simulator simulator, Vector3 southWest, Vector3 northEast)
    {
        for (var y = (int)Math.Min(southWest.Y, northEast.Y); y <= (int)Math.Max(southWest.Y, northEast.Y); ++y)
        for (var x = (int)Math.Min(southWest.X, northEast.X); x <= (int)Math.Max(southWest.X, northEast.X); ++x)
            if (simulator.TerrainHeightAtPoint(x, y, out var height))
                yield return height;
    }
}
