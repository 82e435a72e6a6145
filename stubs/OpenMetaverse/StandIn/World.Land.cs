// Part of the stand-in for the OpenMetaverse library: the land of the stand-in grid's world: the
// parcels of each region on a map of 4 metre squares, the region's terrain and the estates with
// their lists and covenant.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        public List<WorldEstate> Estates { get; set; } = new();

        public WorldEstate FindEstate(WorldRegion region)
        {
            lock (this) return Estates.FirstOrDefault(estate => estate.Name == region.Estate);
        }

        /// <summary>
        /// The estate owner and its managers manage the estate.
        /// </summary>
        public bool IsEstateManager(WorldRegion region, UUID agent)
        {
            return FindEstate(region) is { } estate && (estate.OwnerKey == agent || WorldEstate.Holds(estate.Managers, agent));
        }

        /// <summary>
        /// The parcel's owner, a member of the group owning it, or an estate manager may change it.
        /// </summary>
        public bool MayManage(WorldRegion region, WorldParcel parcel, UUID agent)
        {
            return parcel.OwnerKey == agent || IsEstateManager(region, agent) ||
                   parcel.GroupOwned && FindGroup(parcel.OwnerKey)?.Member(agent) is not null;
        }

        public string AgentName(UUID id)
        {
            return FindAgent(id) is { } agent ? $"{agent.FirstName} {agent.LastName}" : string.Empty;
        }
    }

    public partial class WorldRegion
    {
        public const int Cells = 64;
        public const int CellSize = 256 / Cells;
        private int[,] _map;

        /// <summary>
        /// Forgets the parcel map after the parcels changed.
        /// </summary>
        public void Remap()
        {
            _map = null;
        }

        public string Estate { get; set; }
        public WorldTerrain Terrain { get; set; } = new();
        public RegionFlags Flags { get; set; }
        public bool Paused { get; set; }
        public List<WorldParcel> Parcels { get; set; } = new();

        /// <summary>
        /// The local ID of the parcel on each 4 metre square, [y, x]; later parcels of the world file
        /// cover earlier ones.
        /// </summary>
        public int[,] Map
        {
            get
            {
                if (_map is not null) return _map;
                _map = new int[Cells, Cells];
                foreach (var parcel in Parcels)
                    for (var y = (int)parcel.Min[1] / CellSize; y < (int)Math.Ceiling(parcel.Max[1] / CellSize); ++y)
                    for (var x = (int)parcel.Min[0] / CellSize; x < (int)Math.Ceiling(parcel.Max[0] / CellSize); ++x)
                        _map[y, x] = parcel.LocalID;
                return _map;
            }
        }

        public Vector3 GlobalOrigin => new(X * 256f, Y * 256f, 0);

        public WorldParcel ParcelAt(Vector3 position)
        {
            int Cell(float metres) => Math.Clamp((int)(metres / CellSize), 0, Cells - 1);
            var localID = Map[Cell(position.Y), Cell(position.X)];
            return Parcels.FirstOrDefault(parcel => parcel.LocalID == localID);
        }

        public IEnumerable<(int X, int Y)> CellsOf(WorldParcel parcel)
        {
            for (var y = 0; y < Cells; ++y)
            for (var x = 0; x < Cells; ++x)
                if (Map[y, x] == parcel.LocalID)
                    yield return (x, y);
        }

        /// <summary>
        /// The terrain height, interpolated between the start heights of the four corners.
        /// </summary>
        public float TerrainHeight(float x, float y)
        {
            var h = Terrain.StartHeights;
            float u = Math.Clamp(x / 256f, 0, 1), v = Math.Clamp(y / 256f, 0, 1);
            return h[0] * (1 - u) * (1 - v) + h[1] * (1 - u) * v + h[2] * u * (1 - v) + h[3] * u * v;
        }
    }

    /// <summary>
    /// The corners' start heights and height ranges (south-west, north-west, south-east, north-east),
    /// the four detail textures and the region's water and sun.
    /// </summary>
    public class WorldTerrain
    {
        public float[] StartHeights { get; set; } = [20, 20, 20, 20];
        public float[] HeightRanges { get; set; } = [10, 10, 10, 10];
        public string[] Textures { get; set; } = [UUID.Zero.ToString(), UUID.Zero.ToString(), UUID.Zero.ToString(), UUID.Zero.ToString()];
        public float WaterHeight { get; set; } = 20;
        public float RaiseLimit { get; set; } = 4;
        public float LowerLimit { get; set; } = -4;
        public bool UseEstateSun { get; set; } = true;
        public float SunPosition { get; set; } = 6;
    }

    public class WorldParcel
    {
        public string ID { get; set; }
        public int LocalID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string MusicURL { get; set; }
        public string Snapshot { get; set; }

        /// <summary>
        /// The owning agent, or the owning group when GroupOwned.
        /// </summary>
        public string Owner { get; set; }

        public bool GroupOwned { get; set; }
        public string Group { get; set; }
        public string AuthBuyer { get; set; }
        public float[] Min { get; set; } = [0, 0];
        public float[] Max { get; set; } = [256, 256];
        public ParcelFlags Flags { get; set; }
        public int SalePrice { get; set; }
        public float Dwell { get; set; }
        public List<WorldAccess> Access { get; set; } = new();
        public UUID Key => UUID.Parse(ID);
        public UUID OwnerKey => Owner is null ? UUID.Zero : UUID.Parse(Owner);
        public UUID GroupKey => Group is null ? UUID.Zero : UUID.Parse(Group);
        public UUID SnapshotKey => Snapshot is null ? UUID.Zero : UUID.Parse(Snapshot);
        public UUID AuthBuyerKey => AuthBuyer is null ? UUID.Zero : UUID.Parse(AuthBuyer);
    }

    /// <summary>
    /// An agent on a parcel's access (allowed) or ban list.
    /// </summary>
    public class WorldAccess
    {
        public string ID { get; set; }
        public AccessList List { get; set; }
        public DateTime Time { get; set; }
        public UUID Key => UUID.Parse(ID);
    }

    public class WorldEstate
    {
        public uint ID { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
        public string Covenant { get; set; }
        public DateTime CovenantTime { get; set; }
        public List<string> Managers { get; set; } = new();
        public List<string> Users { get; set; } = new();
        public List<string> Groups { get; set; } = new();
        public List<WorldEstateBan> Bans { get; set; } = new();
        public UUID OwnerKey => Owner is null ? UUID.Zero : UUID.Parse(Owner);

        public static bool Holds(List<string> list, UUID id)
        {
            return list.Any(entry => UUID.Parse(entry) == id);
        }

        /// <summary>
        /// Adds or removes a key; false when the list already was so.
        /// </summary>
        public static bool Change(List<string> list, UUID id, bool add)
        {
            if (Holds(list, id) == add) return false;
            if (add) list.Add(id.ToString());
            else list.RemoveAll(entry => UUID.Parse(entry) == id);
            return true;
        }
    }

    public class WorldEstateBan
    {
        public string ID { get; set; }
        public string Banner { get; set; }
        public DateTime Time { get; set; }
        public UUID Key => UUID.Parse(ID);
    }
}

namespace OpenMetaverse.StandIn
{
    /// <summary>
    /// What an object's scripts cost: milliseconds of script time per frame, memory in kilobytes and
    /// URLs held, and the collisions it had lately.
    /// </summary>
    public partial class WorldObject
    {
        public float ScriptTime { get; set; }
        public int Memory { get; set; }
        public int Urls { get; set; }
        public int Collisions { get; set; }
    }
}
