// Part of the stand-in for the OpenMetaverse library: the estate tools (Estate) and what a region
// tells of its land: parcels, parcel map, terrain, flags and estate rights, read from the stand-in
// grid's world.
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
    public enum RegionFlags : ulong
    {
        None = 0,
        SunFixed = 1 << 4,
        SkipCollisions = 1 << 12,
        SkipScripts = 1 << 13,
        SkipPhysics = 1 << 14
    }

    public partial class Simulator
    {
        private World World => Client.Network.Grid.World;

        /// <summary>
        /// The parcels downloaded from the region, by local ID.
        /// </summary>
        public LockingDictionary<int, Parcel> Parcels { get; } = new();

        /// <summary>
        /// The local ID of the parcel on each 4 metre square, [y, x], as last downloaded.
        /// </summary>
        public int[,] ParcelMap { get; internal set; } = new int[WorldRegion.Cells, WorldRegion.Cells];

        public bool IsEstateManager => World.IsEstateManager(Region, Client.Self.AgentID);
        public UUID SimOwner => World.FindEstate(Region)?.OwnerKey ?? UUID.Zero;
        public RegionFlags Flags => Region.Flags;
        public float WaterHeight => Region.Terrain.WaterHeight;
        public float TerrainStartHeight00 => Region.Terrain.StartHeights[0];
        public float TerrainStartHeight01 => Region.Terrain.StartHeights[1];
        public float TerrainStartHeight10 => Region.Terrain.StartHeights[2];
        public float TerrainStartHeight11 => Region.Terrain.StartHeights[3];
        public float TerrainHeightRange00 => Region.Terrain.HeightRanges[0];
        public float TerrainHeightRange01 => Region.Terrain.HeightRanges[1];
        public float TerrainHeightRange10 => Region.Terrain.HeightRanges[2];
        public float TerrainHeightRange11 => Region.Terrain.HeightRanges[3];
        public UUID TerrainDetail0 => UUID.Parse(Region.Terrain.Textures[0]);
        public UUID TerrainDetail1 => UUID.Parse(Region.Terrain.Textures[1]);
        public UUID TerrainDetail2 => UUID.Parse(Region.Terrain.Textures[2]);
        public UUID TerrainDetail3 => UUID.Parse(Region.Terrain.Textures[3]);

        public bool TerrainHeightAtPoint(int x, int y, out float height)
        {
            height = 0;
            if (x is < 0 or > 255 || y is < 0 or > 255) return false;
            lock (World) height = Region.TerrainHeight(x, y);
            return true;
        }

        /// <summary>
        /// Pauses the region, for an estate manager.
        /// </summary>
        public void Pause()
        {
            if (!Client.Network.Connected) return;
            lock (World)
                if (IsEstateManager)
                    Region.Paused = true;
        }
    }

    public partial class EstateBansReplyEventArgs(uint estateID, int count, List<UUID> banned) : EventArgs
    {
        public uint EstateID { get; } = estateID;
        public int Count { get; } = count;
        public List<UUID> Banned { get; } = banned;
    }

    public partial class EstateUsersReplyEventArgs(uint estateID, int count, List<UUID> allowedUsers) : EventArgs
    {
        public uint EstateID { get; } = estateID;
        public int Count { get; } = count;
        public List<UUID> AllowedUsers { get; } = allowedUsers;
    }

    public partial class EstateGroupsReplyEventArgs(uint estateID, int count, List<UUID> allowedGroups) : EventArgs
    {
        public uint EstateID { get; } = estateID;
        public int Count { get; } = count;
        public List<UUID> AllowedGroups { get; } = allowedGroups;
    }

    public partial class EstateManagersReplyEventArgs(uint estateID, int count, List<UUID> managers) : EventArgs
    {
        public uint EstateID { get; } = estateID;
        public int Count { get; } = count;
        public List<UUID> Managers { get; } = managers;
    }

    public partial class EstateCovenantReplyEventArgs(UUID covenantID, long timestamp, string estateName,
        UUID estateOwnerID) : EventArgs
    {
        public UUID CovenantID { get; } = covenantID;
        public long Timestamp { get; } = timestamp;
        public string EstateName { get; } = estateName;
        public UUID EstateOwnerID { get; } = estateOwnerID;
    }

    public partial class EstateUpdateInfoReplyEventArgs(string estateName, UUID estateOwner, uint estateID,
        bool denyNoPaymentInfo) : EventArgs
    {
        public string EstateName { get; } = estateName;
        public UUID EstateOwner { get; } = estateOwner;
        public uint EstateID { get; } = estateID;
        public bool DenyNoPaymentInfo { get; } = denyNoPaymentInfo;
    }

    public partial class TopScriptsReplyEventArgs(int objectCount, Dictionary<UUID, EstateTask> tasks) : EventArgs
    {
        public int ObjectCount { get; } = objectCount;
        public Dictionary<UUID, EstateTask> Tasks { get; } = tasks;
    }

    public partial class TopCollidersReplyEventArgs(int objectCount, Dictionary<UUID, EstateTask> tasks) : EventArgs
    {
        public int ObjectCount { get; } = objectCount;
        public Dictionary<UUID, EstateTask> Tasks { get; } = tasks;
    }

    /// <summary>
    /// Acts on the estate of the current region. The grid takes an estate change only from an estate
    /// manager, and a change of the managers only from the estate owner.
    /// </summary>
    public partial class EstateTools(GridClient client) : StandInManager(client)
    {
        [Flags]
        public enum EstateReturnFlags : uint
        {
            None = 0,
            ReturnScripted = 1 << 1,
            ReturnOnOthersLand = 1 << 3,
            ReturnScriptedAndOnOthers = ReturnScripted | ReturnOnOthersLand
        }

        public event EventHandler<EstateBansReplyEventArgs> EstateBansReply;
        public event EventHandler<EstateUsersReplyEventArgs> EstateUsersReply;
        public event EventHandler<EstateGroupsReplyEventArgs> EstateGroupsReply;
        public event EventHandler<EstateManagersReplyEventArgs> EstateManagersReply;
        public event EventHandler<EstateCovenantReplyEventArgs> EstateCovenantReply;
        public event EventHandler<EstateUpdateInfoReplyEventArgs> EstateUpdateInfoReply;
        public event EventHandler<TopScriptsReplyEventArgs> TopScriptsReply;
        public event EventHandler<TopCollidersReplyEventArgs> TopCollidersReply;

        private WorldRegion Region => Client.Network.CurrentSim.Region;

        /// <summary>
        /// Sends a message to every other agent in the agent's region.
        /// </summary>
        public void SimulatorMessage(string message)
        {
            Send(message, region => region == Region);
        }

        /// <summary>
        /// Sends a message to every other agent in the regions of the estate, for an estate manager.
        /// </summary>
        public void EstateMessage(string message)
        {
            Manage(estate => Send(message, region => region.Estate == estate.Name));
        }

        /// <summary>
        /// Sends the estate's settings, then its bans, allowed users, allowed groups and managers.
        /// </summary>
        public void RequestInfo()
        {
            Manage(estate =>
            {
                List<UUID> Keys(IEnumerable<string> list) => list.Select(UUID.Parse).ToList();
                EstateUpdateInfoReply?.Invoke(this,
                    new EstateUpdateInfoReplyEventArgs(estate.Name, estate.OwnerKey, estate.ID, false));
                var bans = estate.Bans.Select(ban => ban.Key).ToList();
                EstateBansReply?.Invoke(this, new EstateBansReplyEventArgs(estate.ID, bans.Count, bans));
                var users = Keys(estate.Users);
                EstateUsersReply?.Invoke(this, new EstateUsersReplyEventArgs(estate.ID, users.Count, users));
                var groups = Keys(estate.Groups);
                EstateGroupsReply?.Invoke(this, new EstateGroupsReplyEventArgs(estate.ID, groups.Count, groups));
                var managers = Keys(estate.Managers);
                EstateManagersReply?.Invoke(this, new EstateManagersReplyEventArgs(estate.ID, managers.Count, managers));
            });
        }

        public void RequestCovenant()
        {
            Reply(() =>
            {
                if (World.FindEstate(Region) is not { } estate) return;
                EstateCovenantReply?.Invoke(this, new EstateCovenantReplyEventArgs(
                    estate.Covenant is null ? UUID.Zero : UUID.Parse(estate.Covenant),
                    new DateTimeOffset(estate.CovenantTime).ToUnixTimeSeconds(), estate.Name, estate.OwnerKey));
            });
        }

        /// <summary>
        /// Asks the region's capability for the estate's access lists; the callback gets the bans.
        /// </summary>
        public Task RequestEstateAccess(Action<bool, EstateAccessMessage> callback, CancellationToken cancellationToken)
        {
            if (!Client.Network.Connected) throw new InvalidOperationException("Not connected.");
            Manage(estate => callback(true, new EstateAccessMessage
            {
                BannedAgentsBlock = estate.Bans.Select(ban => new EstateAccessMessage.BannedAgent
                {
                    AgentID = ban.Key, BanningID = ban.Banner is null ? UUID.Zero : UUID.Parse(ban.Banner),
                    BanDate = ban.Time
                }).ToArray()
            }));
            return Task.CompletedTask;
        }

        public void AddAllowedUser(UUID userID, bool allEstates) => Change(allEstates, e => WorldEstate.Change(e.Users, userID, true));
        public void RemoveAllowedUser(UUID userID, bool allEstates) => Change(allEstates, e => WorldEstate.Change(e.Users, userID, false));
        public void AddAllowedGroup(UUID groupID, bool allEstates) => Change(allEstates, e => WorldEstate.Change(e.Groups, groupID, true));
        public void RemoveAllowedGroup(UUID groupID, bool allEstates) => Change(allEstates, e => WorldEstate.Change(e.Groups, groupID, false));

        public void AddEstateManager(UUID userID, bool allEstates) =>
            Change(allEstates, e => _ = e.OwnerKey == Agent.Key && WorldEstate.Change(e.Managers, userID, true));

        public void RemoveEstateManager(UUID userID, bool allEstates) =>
            Change(allEstates, e => _ = e.OwnerKey == Agent.Key && WorldEstate.Change(e.Managers, userID, false));

        public void BanUser(UUID userID, bool allEstates)
        {
            Change(allEstates, estate =>
            {
                if (estate.Bans.Any(ban => ban.Key == userID)) return;
                estate.Bans.Add(new WorldEstateBan { ID = userID.ToString(), Banner = Agent.ID, Time = DateTime.UtcNow });
            });
        }

        public void UnbanUser(UUID userID, bool allEstates)
        {
            Change(allEstates, estate => estate.Bans.RemoveAll(ban => ban.Key == userID));
        }

        /// <summary>
        /// Sends the agent home if it is in a region of the estate.
        /// </summary>
        public void TeleportHomeUser(UUID userID)
        {
            Manage(estate =>
            {
                if (World.FindAgent(userID) is { } agent) SendHome(estate, agent);
            });
        }

        /// <summary>
        /// Sends everyone but the agent itself in the estate's regions home.
        /// </summary>
        public void TeleportHomeAllUsers()
        {
            Manage(estate =>
            {
                foreach (var agent in World.Agents.Where(agent => agent != Agent)) SendHome(estate, agent);
            });
        }

        /// <summary>
        /// Returns the agent's objects in the region, or in all the estate's regions: only the
        /// scripted ones, or only those on land of others, as the flags ask.
        /// </summary>
        public void SimWideReturn(UUID target, EstateReturnFlags flag, bool estateWide)
        {
            Manage(estate =>
            {
                var regions = estateWide
                    ? World.Regions.Where(region => region.Estate == estate.Name).ToList()
                    : [Region];
                foreach (var region in regions)
                    region.Objects.RemoveAll(o => o.OwnerKey == target &&
                                                  ((flag & EstateReturnFlags.ReturnScripted) == 0 ||
                                                   o.ScriptTime > 0 || o.Memory > 0) &&
                                                  ((flag & EstateReturnFlags.ReturnOnOthersLand) == 0 ||
                                                   region.ParcelAt(o.Position)?.OwnerKey != target));
            });
        }

        public void SetRegionDebug(bool scripted, bool collisions, bool physics)
        {
            Manage(_ =>
            {
                var flags = Region.Flags & ~(RegionFlags.SkipScripts | RegionFlags.SkipCollisions | RegionFlags.SkipPhysics);
                if (scripted) flags |= RegionFlags.SkipScripts;
                if (collisions) flags |= RegionFlags.SkipCollisions;
                if (physics) flags |= RegionFlags.SkipPhysics;
                Region.Flags = flags;
            });
        }

        public void SetRegionTerrainHeights(float lowSW, float highSW, float lowNW, float highNW, float lowSE,
            float highSE, float lowNE, float highNE)
        {
            Manage(_ =>
            {
                Region.Terrain.StartHeights = [lowSW, lowNW, lowSE, lowNE];
                Region.Terrain.HeightRanges = [highSW, highNW, highSE, highNE];
            });
        }

        public void SetRegionTerrain(UUID low, UUID midLow, UUID midHigh, UUID high)
        {
            Manage(_ => Region.Terrain.Textures = [low.ToString(), midLow.ToString(), midHigh.ToString(), high.ToString()]);
        }

        public void SetTerrainVariables(float waterHeight, float terrainRaiseLimit, float terrainLowerLimit,
            bool useEstateSun, bool fixedSun, float sunPosition)
        {
            Manage(_ =>
            {
                var terrain = Region.Terrain;
                terrain.WaterHeight = waterHeight;
                terrain.RaiseLimit = terrainRaiseLimit;
                terrain.LowerLimit = terrainLowerLimit;
                terrain.UseEstateSun = useEstateSun;
                terrain.SunPosition = sunPosition;
                Region.Flags = fixedSun ? Region.Flags | RegionFlags.SunFixed : Region.Flags & ~RegionFlags.SunFixed;
            });
        }

        /// <summary>
        /// The region's objects by the script time they take, highest first.
        /// </summary>
        public void RequestTopScripts()
        {
            Manage(_ =>
            {
                var tasks = Top(o => o.ScriptTime);
                TopScriptsReply?.Invoke(this, new TopScriptsReplyEventArgs(tasks.Count, tasks));
            });
        }

        /// <summary>
        /// The region's objects by the collisions they had, most first.
        /// </summary>
        public void RequestTopColliders()
        {
            Manage(_ =>
            {
                var tasks = Top(o => o.Collisions);
                TopCollidersReply?.Invoke(this, new TopCollidersReplyEventArgs(tasks.Count, tasks));
            });
        }

        private Dictionary<UUID, EstateTask> Top(Func<WorldObject, float> score)
        {
            return Region.Objects.Where(o => score(o) > 0).OrderByDescending(score)
                .ToDictionary(o => o.Key, o => new EstateTask
                {
                    TaskID = o.Key, TaskName = o.Name, OwnerName = World.AgentName(o.OwnerKey), Score = score(o),
                    Position = o.Position
                });
        }

        private void Send(string message, Func<WorldRegion, bool> into)
        {
            Reply(() =>
            {
                foreach (var agent in World.Agents.Where(agent => agent != Agent && World.IsOnline(agent) &&
                                                                  World.FindRegion(agent.Region) is { } region &&
                                                                  into(region)))
                    World.Deliver(new WorldMessage
                    {
                        From = Agent.Key, FromName = Client.Self.Name, To = agent.Key, Message = message,
                        Dialog = InstantMessageDialog.MessageBox, Time = DateTime.UtcNow
                    });
            });
        }

        private void SendHome(WorldEstate estate, WorldAgent agent)
        {
            if (!World.IsOnline(agent) || World.FindRegion(agent.Region) is not { } region ||
                region.Estate != estate.Name || World.FindRegion(agent.Home) is null)
                return;
            agent.Region = agent.Home;
            agent.Position = new Vector3(128, 128, 25);
        }

        /// <summary>
        /// Answers or acts for an estate manager of the current region's estate.
        /// </summary>
        private void Manage(Action<WorldEstate> action)
        {
            Reply(() =>
            {
                if (World.FindEstate(Region) is { } estate && World.IsEstateManager(Region, Agent.Key))
                    action(estate);
            });
        }

        /// <summary>
        /// Changes the current estate, or every estate the agent manages.
        /// </summary>
        private void Change(bool allEstates, Action<WorldEstate> action)
        {
            Manage(current =>
            {
                foreach (var estate in allEstates
                             ? World.Estates.Where(estate => World.Regions.Any(region =>
                                 region.Estate == estate.Name && World.IsEstateManager(region, Agent.Key)))
                             : [current])
                    action(estate);
            });
        }
    }

    public partial class GridClient
    {
        private EstateTools _estate;
        public EstateTools Estate => _estate ??= new EstateTools(this);
    }
}

namespace OpenMetaverse.Messages
{
    /// <summary>
    /// The estate's access lists as the region's capability sends them.
    /// </summary>
    public partial class EstateAccessMessage
    {
        public BannedAgent[] BannedAgentsBlock = [];

        public class BannedAgent
        {
            public UUID AgentID;
            public UUID BanningID;
            public DateTime BanDate;
            public DateTime LastLoginDate;
        }
    }
}
