// Part of the stand-in for the OpenMetaverse library: the world's avatars as the stand-in grid keeps
// them: where each stands, what it sits on, how it moves, its profile (picks, classifieds, notes
// about others, display name), and the teleports and lures between them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        /// <summary>
        /// Landmark assets by key: the region and position each one leads to.
        /// </summary>
        public List<WorldLandmark> Landmarks { get; set; } = new();

        public WorldRegion FindRegion(ulong handle)
        {
            lock (this) return Regions.FirstOrDefault(region => region.Handle == handle);
        }

        public WorldRegion FindRegion(UUID id)
        {
            lock (this) return Regions.FirstOrDefault(region => region.Key == id);
        }

        /// <summary>
        /// The online agents in a region.
        /// </summary>
        public IEnumerable<WorldAgent> AgentsIn(string region)
        {
            lock (this)
                return Agents.Where(agent => IsOnline(agent) &&
                                             string.Equals(agent.Region, region, StringComparison.OrdinalIgnoreCase))
                    .ToList();
        }

        /// <summary>
        /// Moves an agent to a position in a region: it stands up and stops.
        /// </summary>
        public void Place(WorldAgent agent, WorldRegion region, Vector3 position)
        {
            lock (this)
            {
                agent.Region = region.Name;
                agent.Position = position;
                agent.Seat = 0;
                agent.OnGround = false;
                agent.Velocity = Vector3.Zero;
                agent.AutoPilot = null;
            }
        }

        /// <summary>
        /// The agent accepts the newest lure sent to it and goes where its sender stands.
        /// </summary>
        public WorldAgent AcceptLure(WorldAgent agent)
        {
            lock (this)
            {
                var lure = Messages.LastOrDefault(message =>
                    message.To == agent.Key && message.Dialog == InstantMessageDialog.RequestTeleport);
                if (lure is null) return null;
                Messages.Remove(lure);
                var sender = FindAgent(lure.From);
                Place(agent, FindRegion(sender.Region), sender.Position);
                return sender;
            }
        }
    }

    public partial class WorldAgent
    {
        public string DisplayName { get; set; }
        public List<WorldProfileEntry> Picks { get; set; } = new();
        public List<WorldProfileEntry> Classifieds { get; set; } = new();

        /// <summary>
        /// What this agent noted about others, by their key.
        /// </summary>
        public Dictionary<string, string> Notes { get; set; } = new();

        /// <summary>
        /// The local key of the object the agent sits on, 0 when not seated.
        /// </summary>
        public uint Seat { get; set; }

        public bool OnGround { get; set; }
        public Quaternion Rotation { get; set; } = Quaternion.Identity;
        public Vector3 Velocity { get; set; }

        /// <summary>
        /// The global position the agent walks to on its own, if any.
        /// </summary>
        public Vector3d? AutoPilot { get; set; }

        /// <summary>
        /// The agent's key within its region, derived from its key.
        /// </summary>
        public uint LocalID => (uint)(Key.GetHashCode() & 0x7FFFFFFF) | 1;

        public string Name => $"{FirstName} {LastName}";
        public string ShownName => string.IsNullOrEmpty(DisplayName) ? Name : DisplayName;

        public Avatar ToAvatar(WorldRegion region)
        {
            return new Avatar
            {
                ID = Key, LocalID = LocalID, ParentID = Seat, RegionHandle = region.Handle, FirstName = FirstName,
                LastName = LastName, Position = Position, Rotation = Rotation, Velocity = Velocity,
                PrimData = new Primitives.Primitive.ConstructionData { PCode = PCode.Avatar }
            };
        }

        /// <summary>
        /// One step of the region's physics for the given time: the agent moves as pushed, along its
        /// heading, to its left and, while flying, up, or else to its autopilot target; a seated
        /// agent does not move. True when the position or the speed changed.
        /// </summary>
        public bool Step(WorldRegion region, Vector3 push, bool fly, bool run, float seconds)
        {
            var before = Velocity;
            var direction = Vector3.Zero;
            if (Seat == 0 && !OnGround)
            {
                direction = new Vector3(push.X, push.Y, 0f) * Rotation + (fly ? Vector3.UnitZ * push.Z : Vector3.Zero);
                if (AutoPilot is { } target && direction == Vector3.Zero)
                {
                    var local = new Vector3((float)(target.X - region.X * 256), (float)(target.Y - region.Y * 256),
                        (float)target.Z);
                    var offset = local - Position;
                    if (offset.Length() < 0.5f) AutoPilot = null;
                    else direction = offset;
                }
            }

            var speed = fly ? 10f : run ? 5f : 3f;
            Velocity = direction.Length() > 0f ? Vector3.Normalize(direction) * speed : Vector3.Zero;
            Position += Velocity * seconds;
            return Velocity != Vector3.Zero || before != Vector3.Zero;
        }
    }

    /// <summary>
    /// A pick or a classified of an agent's profile.
    /// </summary>
    public partial class WorldProfileEntry
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Region { get; set; }
        public float[] At { get; set; }
        public UUID Key => UUID.Parse(ID);
    }

    public class WorldLandmark
    {
        public string Asset { get; set; }
        public string Region { get; set; }
        public float[] At { get; set; }
        public UUID Key => UUID.Parse(Asset);
    }
}
