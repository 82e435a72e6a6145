// Part of the stand-in for the OpenMetaverse library: parcels and the parcel manager (Parcels),
// answered from the land of the stand-in grid's world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse.Messages;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    [Flags]
    public enum AccessList : uint
    {
        Access = 1 << 0,
        Ban = 1 << 1,
        Both = Access | Ban
    }

    [Flags]
    public enum ObjectReturnType : uint
    {
        None = 0,
        Owner = 1 << 1,
        Group = 1 << 2,
        Other = 1 << 3,
        List = 1 << 4,
        Sell = 1 << 5
    }

    public partial class Parcel
    {
        public UUID ID;
        public int LocalID;
        public string Name;
        public string Desc;
        public string MusicURL;
        public UUID SnapshotID;
        public UUID OwnerID;
        public UUID GroupID;
        public bool IsGroupOwned;
        public UUID AuthBuyerID;
        public ParcelFlags Flags;
        public ParcelStatus Status;
        public int SalePrice;
        public int Area;
        public float Dwell;
        public Vector3 AABBMin;
        public Vector3 AABBMax;
        public int OwnerPrims;
        public int GroupPrims;
        public int OtherPrims;
        public int TotalPrims;

        /// <summary>
        /// Sends the parcel's name, description, music, flags, price and buyer to the region.
        /// </summary>
        public void Update(Simulator simulator, bool wantReply)
        {
            simulator.Client.Parcels.Update(simulator, this);
        }
    }

    public partial class ParcelInfo
    {
        public UUID ID;
        public string Name;
        public string Description;
        public UUID OwnerID;
        public int ActualArea;
        public int SalePrice;
        public float Dwell;
        public string SimName;
        public float GlobalX;
        public float GlobalY;
        public float GlobalZ;
    }

    public partial class ParcelPropertiesEventArgs(Simulator simulator, Parcel parcel, int sequenceID) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public Parcel Parcel { get; } = parcel;
        public int SequenceID { get; } = sequenceID;
    }

    public partial class SimParcelsDownloadedEventArgs(Simulator simulator, LockingDictionary<int, Parcel> parcels,
        int[,] parcelMap) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public LockingDictionary<int, Parcel> Parcels { get; } = parcels;
        public int[,] ParcelMap { get; } = parcelMap;
    }

    public partial class ParcelDwellReplyEventArgs(UUID parcelID, int localID, float dwell) : EventArgs
    {
        public UUID ParcelID { get; } = parcelID;
        public int LocalID { get; } = localID;
        public float Dwell { get; } = dwell;
    }

    public partial class ParcelInfoReplyEventArgs(ParcelInfo parcel) : EventArgs
    {
        public ParcelInfo Parcel { get; } = parcel;
    }

    public partial class ParcelAccessListReplyEventArgs(Simulator simulator, int sequenceID, int localID, uint flags,
        List<ParcelManager.ParcelAccessEntry> accessList) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public int SequenceID { get; } = sequenceID;
        public int LocalID { get; } = localID;
        public uint Flags { get; } = flags;
        public List<ParcelManager.ParcelAccessEntry> AccessList { get; } = accessList;
    }

    public partial class ParcelManager(GridClient client) : StandInManager(client)
    {
        public delegate void LandResourcesCallback(bool success, LandResourcesInfo info);

        public struct ParcelAccessEntry
        {
            public UUID AgentID;
            public DateTime Time;
            public AccessList Flags;
        }

        public event EventHandler<ParcelPropertiesEventArgs> ParcelProperties;
        public event EventHandler<SimParcelsDownloadedEventArgs> SimParcelsDownloaded;
        public event EventHandler<ParcelDwellReplyEventArgs> ParcelDwellReply;
        public event EventHandler<ParcelInfoReplyEventArgs> ParcelInfoReply;
        public event EventHandler<ParcelAccessListReplyEventArgs> ParcelAccessListReply;

        /// <summary>
        /// Asks for the parcel under the middle of the given box; the reply also updates the
        /// simulator's parcels.
        /// </summary>
        public void RequestParcelProperties(Simulator simulator, float north, float east, float south, float west,
            int sequenceID, bool snapSelection)
        {
            Reply(() =>
            {
                if (simulator.Region.ParcelAt(new Vector3((west + east) / 2, (south + north) / 2, 0)) is not { } land)
                    return;
                var parcel = ToParcel(simulator.Region, land);
                simulator.Parcels[parcel.LocalID] = parcel;
                ParcelProperties?.Invoke(this, new ParcelPropertiesEventArgs(simulator, parcel, sequenceID));
            });
        }

        /// <summary>
        /// Downloads every parcel of the region and its parcel map into the simulator.
        /// </summary>
        public void RequestAllSimParcels(Simulator simulator)
        {
            Reply(() =>
            {
                simulator.Parcels.Clear();
                foreach (var land in simulator.Region.Parcels)
                {
                    if (!simulator.Region.CellsOf(land).Any()) continue;
                    var parcel = ToParcel(simulator.Region, land);
                    simulator.Parcels[parcel.LocalID] = parcel;
                }

                simulator.ParcelMap = (int[,])simulator.Region.Map.Clone();
                SimParcelsDownloaded?.Invoke(this,
                    new SimParcelsDownloadedEventArgs(simulator, simulator.Parcels, simulator.ParcelMap));
            });
        }

        public void RequestDwell(Simulator simulator, int localID)
        {
            Reply(() =>
            {
                if (simulator.Region.Parcels.FirstOrDefault(land => land.LocalID == localID) is { } land)
                    ParcelDwellReply?.Invoke(this, new ParcelDwellReplyEventArgs(land.Key, localID, land.Dwell));
            });
        }

        public void RequestParcelInfo(UUID parcelID)
        {
            Reply(() =>
            {
                foreach (var region in World.Regions)
                {
                    if (region.Parcels.FirstOrDefault(land => land.Key == parcelID) is not { } land) continue;
                    var parcel = ToParcel(region, land);
                    var origin = region.GlobalOrigin;
                    var centre = (parcel.AABBMin + parcel.AABBMax) / 2;
                    ParcelInfoReply?.Invoke(this, new ParcelInfoReplyEventArgs(new ParcelInfo
                    {
                        ID = parcel.ID, Name = parcel.Name, Description = parcel.Desc, OwnerID = parcel.OwnerID,
                        ActualArea = parcel.Area, SalePrice = parcel.SalePrice, Dwell = parcel.Dwell,
                        SimName = region.Name, GlobalX = origin.X + centre.X, GlobalY = origin.Y + centre.Y,
                        GlobalZ = region.TerrainHeight(centre.X, centre.Y)
                    }));
                    return;
                }
            });
        }

        public void RequestParcelAccessList(Simulator simulator, int localID, AccessList flags, int sequenceID)
        {
            Reply(() =>
            {
                if (simulator.Region.Parcels.FirstOrDefault(land => land.LocalID == localID) is not { } land) return;
                ParcelAccessListReply?.Invoke(this, new ParcelAccessListReplyEventArgs(simulator, sequenceID, localID,
                    (uint)flags, land.Access.Where(entry => (entry.List & flags) != 0)
                        .Select(entry => new ParcelAccessEntry { AgentID = entry.Key, Time = entry.Time, Flags = entry.List })
                        .ToList()));
            });
        }

        /// <summary>
        /// Replaces the parcel's lists named by the flags with the given entries; false while not
        /// connected.
        /// </summary>
        public bool UpdateParcelAccessList(Simulator simulator, int localID, AccessList flags,
            List<ParcelAccessEntry> entries)
        {
            if (!Client.Network.Connected) return false;
            Act(simulator, localID, (region, land) =>
            {
                land.Access.RemoveAll(entry => (entry.List & flags) != 0);
                land.Access.AddRange(entries.Where(entry => (entry.Flags & flags) != 0).Select(entry =>
                    new WorldAccess { ID = entry.AgentID.ToString(), List = entry.Flags & flags, Time = entry.Time }));
            });
            return true;
        }

        /// <summary>
        /// The key of the parcel at a position of the region with the handle (or key); zero when there
        /// is none.
        /// </summary>
        public Task<UUID> RequestRemoteParcelIDAsync(Vector3 location, ulong regionHandle, UUID regionID,
            CancellationToken cancellationToken)
        {
            if (!Client.Network.Connected) return Task.FromResult(UUID.Zero);
            lock (World)
                return Task.FromResult(World.Regions
                    .FirstOrDefault(region => region.Handle == regionHandle || region.Key == regionID)
                    ?.ParcelAt(location)?.Key ?? UUID.Zero);
        }

        /// <summary>
        /// What the scripts of the objects on the parcel use against what the parcel allows.
        /// </summary>
        public void GetParcelResources(UUID parcelID, bool getDetails, LandResourcesCallback callback)
        {
            if (!Client.Network.Connected)
            {
                callback(false, null);
                return;
            }

            Reply(() =>
            {
                var region = World.Regions.FirstOrDefault(region => region.Parcels.Any(land => land.Key == parcelID));
                if (region is null)
                {
                    callback(false, null);
                    return;
                }

                var land = region.Parcels.First(land => land.Key == parcelID);
                var objects = ObjectsOn(region, land).ToList();
                var area = region.CellsOf(land).Count() * WorldRegion.CellSize * WorldRegion.CellSize;
                callback(true, new LandResourcesInfo
                {
                    Parcels =
                    [
                        new ParcelResourcesDetail
                        {
                            ID = land.Key, LocalID = land.LocalID, Name = land.Name,
                            Objects = getDetails
                                ? objects.Select(o => new ObjectResourcesDetail
                                {
                                    ID = o.Key, Name = o.Name, OwnerID = o.OwnerKey, Location = o.Position,
                                    Memory = o.Memory, Urls = o.Urls
                                }).ToArray()
                                : []
                        }
                    ],
                    SummaryAvailable = new Dictionary<string, int> { { "memory", area * 16 }, { "urls", area / 64 } },
                    SummaryUsed = new Dictionary<string, int>
                        { { "memory", objects.Sum(o => o.Memory) }, { "urls", objects.Sum(o => o.Urls) } }
                });
            });
        }

        /// <summary>
        /// Buys a parcel for sale to the agent (or to anyone), for the agent or for a group; the
        /// price moves from the buyer to the seller.
        /// </summary>
        public void Buy(Simulator simulator, int localID, bool forGroup, UUID groupID, bool removeContribution,
            int parcelArea, int parcelPrice)
        {
            Act(simulator, localID, (region, land) =>
            {
                if ((land.Flags & ParcelFlags.ForSale) == 0 || land.SalePrice != parcelPrice ||
                    land.AuthBuyerKey != UUID.Zero && land.AuthBuyerKey != Agent.Key || Agent.Balance < parcelPrice)
                    return;
                Agent.Balance -= parcelPrice;
                if (World.FindAgent(land.OwnerKey) is { } seller) seller.Balance += parcelPrice;
                land.Owner = (forGroup ? groupID : Agent.Key).ToString();
                land.GroupOwned = forGroup;
                if (forGroup) land.Group = groupID.ToString();
                land.Flags &= ~ParcelFlags.ForSale;
                land.SalePrice = 0;
                land.AuthBuyer = null;
            }, false);
        }

        public void DeedToGroup(Simulator simulator, int localID, UUID groupID)
        {
            Act(simulator, localID, (region, land) =>
            {
                if (World.FindGroup(groupID)?.Member(Agent.Key) is null) return;
                land.Owner = groupID.ToString();
                land.Group = groupID.ToString();
                land.GroupOwned = true;
            });
        }

        /// <summary>
        /// Makes a new parcel of the squares in the box, when they all lie on one parcel that the agent
        /// may change and do not make up all of it.
        /// </summary>
        public void ParcelSubdivide(Simulator simulator, float west, float south, float east, float north)
        {
            Reply(() =>
            {
                var region = simulator.Region;
                int x1 = (int)west / WorldRegion.CellSize, y1 = (int)south / WorldRegion.CellSize;
                int x2 = (int)Math.Ceiling(east / WorldRegion.CellSize), y2 = (int)Math.Ceiling(north / WorldRegion.CellSize);
                var cells = new List<(int X, int Y)>();
                for (var y = Math.Max(y1, 0); y < Math.Min(y2, WorldRegion.Cells); ++y)
                for (var x = Math.Max(x1, 0); x < Math.Min(x2, WorldRegion.Cells); ++x)
                    cells.Add((x, y));
                var localIDs = cells.Select(cell => region.Map[cell.Y, cell.X]).Distinct().ToList();
                if (localIDs.Count != 1 ||
                    region.Parcels.FirstOrDefault(land => land.LocalID == localIDs[0]) is not { } land ||
                    !World.MayManage(region, land, Agent.Key) || region.CellsOf(land).Count() == cells.Count)
                    return;
                region.Parcels.Add(new WorldParcel
                {
                    ID = UUID.Random().ToString(), LocalID = region.Parcels.Max(parcel => parcel.LocalID) + 1,
                    Name = land.Name, Description = land.Description, Owner = land.Owner, GroupOwned = land.GroupOwned,
                    Group = land.Group, Flags = land.Flags & ~ParcelFlags.ForSale,
                    Min = [cells.Min(cell => cell.X) * WorldRegion.CellSize, cells.Min(cell => cell.Y) * WorldRegion.CellSize],
                    Max = [(cells.Max(cell => cell.X) + 1) * WorldRegion.CellSize, (cells.Max(cell => cell.Y) + 1) * WorldRegion.CellSize]
                });
                region.Remap();
            });
        }

        /// <summary>
        /// Returns the objects on the parcel that the type names (those of its owner, those set to its
        /// group, the others) and that the listed agents own.
        /// </summary>
        public void ReturnObjects(Simulator simulator, int localID, ObjectReturnType type, List<UUID> ownerIDs)
        {
            Act(simulator, localID, (region, land) =>
            {
                bool Returned(WorldObject o)
                {
                    var kind = o.OwnerKey == land.OwnerKey ? ObjectReturnType.Owner
                        : o.GroupKey != UUID.Zero && o.GroupKey == land.GroupKey ? ObjectReturnType.Group
                        : ObjectReturnType.Other;
                    return ((type & kind) != 0 || (type & ObjectReturnType.List) != 0) &&
                           (ownerIDs is not { Count: > 0 } || ownerIDs.Contains(o.OwnerKey));
                }

                var returned = ObjectsOn(region, land).Where(Returned).ToHashSet();
                region.Objects.RemoveAll(returned.Contains);
            });
        }

        /// <summary>
        /// Writes what Parcel.Update sends into the world's parcel.
        /// </summary>
        internal void Update(Simulator simulator, Parcel parcel)
        {
            Act(simulator, parcel.LocalID, (region, land) =>
            {
                land.Name = parcel.Name;
                land.Description = parcel.Desc;
                land.MusicURL = parcel.MusicURL;
                land.Flags = parcel.Flags;
                land.SalePrice = parcel.SalePrice;
                land.AuthBuyer = parcel.AuthBuyerID == UUID.Zero ? null : parcel.AuthBuyerID.ToString();
                if (!land.GroupOwned) land.Group = parcel.GroupID == UUID.Zero ? null : parcel.GroupID.ToString();
            });
        }

        /// <summary>
        /// Changes a parcel of the world from the grid's side, when the agent may change it (or when
        /// no such right is asked for).
        /// </summary>
        private void Act(Simulator simulator, int localID, Action<WorldRegion, WorldParcel> action,
            bool manage = true)
        {
            Reply(() =>
            {
                if (simulator.Region.Parcels.FirstOrDefault(land => land.LocalID == localID) is { } land &&
                    (!manage || World.MayManage(simulator.Region, land, Agent.Key)))
                    action(simulator.Region, land);
            });
        }

        private IEnumerable<WorldObject> ObjectsOn(WorldRegion region, WorldParcel land)
        {
            return region.Objects.Where(o => region.ParcelAt(o.Position) == land);
        }

        internal Parcel ToParcel(WorldRegion region, WorldParcel land)
        {
            var cells = region.CellsOf(land).ToList();
            var objects = ObjectsOn(region, land).ToList();
            int owner = objects.Count(o => o.OwnerKey == land.OwnerKey),
                group = objects.Count(o => o.OwnerKey != land.OwnerKey && o.GroupKey != UUID.Zero && o.GroupKey == land.GroupKey);
            return new Parcel
            {
                ID = land.Key, LocalID = land.LocalID, Name = land.Name, Desc = land.Description,
                MusicURL = land.MusicURL, SnapshotID = land.SnapshotKey, OwnerID = land.OwnerKey, GroupID = land.GroupKey,
                IsGroupOwned = land.GroupOwned, AuthBuyerID = land.AuthBuyerKey, Flags = land.Flags,
                Status = land.OwnerKey == UUID.Zero ? ParcelStatus.Abandoned
                    : (land.Flags & ParcelFlags.ForSale) != 0 ? ParcelStatus.LeasePending : ParcelStatus.Leased,
                SalePrice = land.SalePrice, Dwell = land.Dwell,
                Area = cells.Count * WorldRegion.CellSize * WorldRegion.CellSize,
                AABBMin = cells.Count == 0 ? Vector3.Zero
                    : new Vector3(cells.Min(c => c.X) * WorldRegion.CellSize, cells.Min(c => c.Y) * WorldRegion.CellSize, 0),
                AABBMax = cells.Count == 0 ? Vector3.Zero
                    : new Vector3((cells.Max(c => c.X) + 1) * WorldRegion.CellSize, (cells.Max(c => c.Y) + 1) * WorldRegion.CellSize, 0),
                OwnerPrims = owner, GroupPrims = group, OtherPrims = objects.Count - owner - group,
                TotalPrims = objects.Count
            };
        }
    }

    public partial class LockingDictionary<TKey, TValue>
    {
        public void ForEach(Action<TValue> action)
        {
            foreach (var value in Copy().Values) action(value);
        }
    }

    public partial class GridClient
    {
        private ParcelManager _parcels;
        public ParcelManager Parcels => _parcels ??= new ParcelManager(this);
    }
}

namespace OpenMetaverse.Messages
{
    /// <summary>
    /// What the scripts on a parcel use and may use, in total ("memory" in kilobytes, "urls") and,
    /// when asked for, by object.
    /// </summary>
    public partial class LandResourcesInfo
    {
        public ParcelResourcesDetail[] Parcels;
        public Dictionary<string, int> SummaryAvailable;
        public Dictionary<string, int> SummaryUsed;
    }

    public partial class ParcelResourcesDetail
    {
        public UUID ID;
        public int LocalID;
        public string Name;
        public ObjectResourcesDetail[] Objects;
    }

    public partial class ObjectResourcesDetail
    {
        public UUID ID;
        public string Name;
        public UUID OwnerID;
        public Vector3 Location;
        public int Memory;
        public int Urls;
    }
}
