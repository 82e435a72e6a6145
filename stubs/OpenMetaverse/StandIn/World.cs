// Part of the stand-in for the OpenMetaverse library: the world of the in-process stand-in grid,
// seeded from stubs/grid.json. It is no game server: it holds what the program's requests read
// and change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        private readonly HashSet<string> _online = new();

        public string Welcome { get; set; } = "Welcome to the stand-in grid.";
        public List<WorldAgent> Agents { get; set; } = new();
        public List<WorldRegion> Regions { get; set; } = new();
        public List<WorldGroup> Groups { get; set; } = new();

        public static World Load(string file)
        {
            return JsonSerializer.Deserialize<World>(File.ReadAllText(file),
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, IncludeFields = true,
                    Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
                });
        }

        public WorldAgent FindAgent(string firstName, string lastName)
        {
            lock (this)
                return Agents.FirstOrDefault(agent =>
                    string.Equals(agent.FirstName, firstName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(agent.LastName, lastName, StringComparison.OrdinalIgnoreCase));
        }

        public WorldAgent FindAgent(UUID id)
        {
            lock (this) return Agents.FirstOrDefault(agent => agent.Key == id);
        }

        public WorldGroup FindGroup(UUID id)
        {
            lock (this) return Groups.FirstOrDefault(group => group.Key == id);
        }

        public WorldRegion FindRegion(string name)
        {
            lock (this)
                return Regions.FirstOrDefault(region =>
                    string.Equals(region.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Instant messages sent through the grid, oldest first.
        /// </summary>
        public List<WorldMessage> Messages { get; } = new();

        public void Deliver(WorldMessage message)
        {
            lock (this) Messages.Add(message);
        }

        /// <summary>
        /// An agent is online while logged in, or when the world file seeds it so.
        /// </summary>
        /// <summary>
        /// What was said in the regions, oldest first.
        /// </summary>
        public List<WorldChat> Chat { get; } = new();

        public void Say(WorldChat chat)
        {
            lock (this) Chat.Add(chat);
        }

        public bool IsOnline(WorldAgent agent)
        {
            lock (this) return agent.Online || _online.Contains(agent.ID);
        }

        public bool IsOnline(UUID id)
        {
            return FindAgent(id) is { } agent && IsOnline(agent);
        }

        public void SetOnline(WorldAgent agent, bool online)
        {
            lock (this)
                if (online) _online.Add(agent.ID);
                else _online.Remove(agent.ID);
        }
    }

    public partial class WorldAgent
    {
        public string ID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Password { get; set; }
        public string Home { get; set; }
        public string Region { get; set; }
        public float[] At { get; set; }
        public bool Online { get; set; }
        public List<WorldFriend> Friends { get; set; } = new();
        public List<WorldMute> Mutes { get; set; } = new();
        public List<WorldInventory> Inventory { get; set; } = new();
        public UUID Key => UUID.Parse(ID);

        public Vector3 Position
        {
            get => At is { Length: 3 } ? new Vector3(At[0], At[1], At[2]) : new Vector3(128, 128, 25);
            set => At = [value.X, value.Y, value.Z];
        }
    }

    /// <summary>
    /// A friend of an agent and the rights the agent grants them.
    /// </summary>
    public class WorldFriend
    {
        public string ID { get; set; }
        public FriendRights Rights { get; set; }
        public UUID Key => UUID.Parse(ID);
    }

    public partial class WorldGroup
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Charter { get; set; }
        public string Founder { get; set; }
        public bool Open { get; set; }
        public int Fee { get; set; }
        public List<WorldMember> Members { get; set; } = new();
        public UUID Key => UUID.Parse(ID);

        public WorldMember Member(UUID agent)
        {
            return Members.FirstOrDefault(member => member.Key == agent);
        }

        public Group ToGroup(World world, UUID agent)
        {
            var member = Member(agent);
            return new Group
            {
                ID = Key, Name = Name, Charter = Charter,
                FounderID = Founder is null ? UUID.Zero : UUID.Parse(Founder), OpenEnrollment = Open,
                MembershipFee = Fee, GroupMembershipCount = Members.Count, Powers = PowersOf(agent),
                OwnerRole = OwnerRole is null ? UUID.Zero : UUID.Parse(OwnerRole), GroupRolesCount = Roles.Count,
                MemberTitle = member?.Title, AcceptNotices = true, ListInProfile = true, ShowInList = true
            };
        }
    }

    public class WorldMember
    {
        public string ID { get; set; }
        public string Title { get; set; }
        public bool Owner { get; set; }
        public ulong Powers { get; set; }
        public UUID Key => UUID.Parse(ID);
    }

    /// <summary>
    /// A folder or an item of an agent's inventory; the root folder has no parent.
    /// </summary>
    public partial class WorldInventory
    {
        public string ID { get; set; }
        public string Parent { get; set; }
        public string Name { get; set; }
        public bool Folder { get; set; }
        public string Asset { get; set; }
        public string Description { get; set; }
        public UUID Key => UUID.Parse(ID);

        public InventoryBase ToInventory(UUID owner)
        {
            var entry = NewEntry();
            entry.Name = Name;
            entry.OwnerID = owner;
            entry.ParentUUID = Parent is null ? UUID.Zero : UUID.Parse(Parent);
            return entry;
        }
    }

    public class WorldMute
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public MuteType Type { get; set; }
        public MuteFlags Flags { get; set; }
    }

    public class WorldChat
    {
        public UUID From;
        public string FromName;
        public string Region;
        public int Channel;
        public string Message;
        public ChatType Type;
        public Vector3 Position;
        public DateTime Time;
    }

    public class WorldMessage
    {
        public UUID From;
        public string FromName;
        public UUID To;
        public string Message;
        public UUID Session;
        public InstantMessageDialog Dialog;
        public DateTime Time;
    }

    public partial class WorldRegion
    {
        public string ID { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The region's place on the grid map, in regions of 256 metres.
        /// </summary>
        public uint X { get; set; }

        public uint Y { get; set; }
        public UUID Key => UUID.Parse(ID);
        public ulong Handle => ((ulong)(X * 256) << 32) | (Y * 256);
    }
}
