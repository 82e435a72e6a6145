// Part of the stand-in for the OpenMetaverse library: what the agent sets about itself (animations,
// maturity access, home, display name, mute list), kept in the stand-in grid's world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    /// <summary>
    /// The grid's built-in animations that the program starts and stops by key.
    /// </summary>
    public static class Animations
    {
        public static readonly UUID AWAY = new("a0a1a2a3-0000-4000-8000-000000000001");
        public static readonly UUID BUSY = new("a0a1a2a3-0000-4000-8000-000000000002");
        public static readonly UUID TYPE = new("a0a1a2a3-0000-4000-8000-000000000003");
    }

    public partial class AlertMessageEventArgs(string message) : EventArgs
    {
        public string Message { get; } = message;
    }

    public partial class AgentAccessEventArgs(bool success, string newLevel) : EventArgs
    {
        public bool Success { get; } = success;
        public string NewLevel { get; } = newLevel;
    }

    public partial class SetDisplayNameReplyEventArgs(int status, string reason, AgentDisplayName displayName)
        : EventArgs
    {
        public int Status { get; } = status;
        public string Reason { get; } = reason;
        public AgentDisplayName DisplayName { get; } = displayName;
    }

    public partial class AgentDisplayName
    {
        public UUID ID;
        public string DisplayName;
        public string LegacyFirstName;
        public string LegacyLastName;
        public bool IsDefaultDisplayName;
    }

    public partial class AgentManager
    {
        public event EventHandler<AlertMessageEventArgs> AlertMessage;
        public event EventHandler<SetDisplayNameReplyEventArgs> SetDisplayNameReply;

        /// <summary>
        /// The animations the region signals for the agent, by key, with their sequence numbers.
        /// </summary>
        public LockingDictionary<UUID, int> SignaledAnimations
        {
            get
            {
                var animations = new LockingDictionary<UUID, int>();
                if (World is null || Agent is null) return animations;
                lock (World)
                    for (var i = 0; i < Agent.Animations.Count; ++i)
                        animations[UUID.Parse(Agent.Animations[i])] = i + 1;
                return animations;
            }
        }

        public void AnimationStart(UUID animation, bool reliable)
        {
            if (!_client.Network.Connected) return;
            lock (World)
                if (!Agent.Animations.Contains(animation.ToString()))
                    Agent.Animations.Add(animation.ToString());
        }

        public void AnimationStop(UUID animation, bool reliable)
        {
            if (!_client.Network.Connected) return;
            lock (World) Agent.Animations.Remove(animation.ToString());
        }

        /// <summary>
        /// The agent's maturity access: PG, M or A.
        /// </summary>
        public string AgentAccess => Agent?.Access ?? string.Empty;

        public Task SetAgentAccess(string access, Action<AgentAccessEventArgs> callback,
            CancellationToken cancellationToken)
        {
            Reply(() =>
            {
                var known = access is "PG" or "M" or "A";
                if (known) Agent.Access = access;
                callback?.Invoke(new AgentAccessEventArgs(known, Agent.Access));
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Where the agent stands, in metres from the grid's origin.
        /// </summary>
        public Vector3d GlobalPosition => _client.Network.CurrentSim is { } simulator
            ? new Vector3d(simulator.Region.X * 256d, simulator.Region.Y * 256d, 0) + SimPosition
            : Vector3d.Zero;

        /// <summary>
        /// Sets home where the agent stands; the grid allows it only in an infohub region and
        /// answers with an alert.
        /// </summary>
        public void SetHome()
        {
            Reply(() =>
            {
                var region = World.FindRegion(Agent.Region);
                if (region is { Infohub: true }) Agent.Home = region.Name;
                AlertMessage?.Invoke(this, new AlertMessageEventArgs(region is { Infohub: true }
                    ? "Home position set."
                    : "You can only set your 'Home Location' on your land or at a mainland Infohub."));
            });
        }

        /// <summary>
        /// Changes the display name from the old one, which must be the current one; an empty new
        /// name goes back to the default.
        /// </summary>
        public Task SetDisplayName(string oldName, string newName, CancellationToken cancellationToken)
        {
            Reply(() =>
            {
                var current = World.DisplayName(Agent);
                var (status, reason) = current.DisplayName != oldName
                    ? (409, "The old display name is not the current one.")
                    : newName.Length > 31
                        ? (400, "The display name is too long.")
                        : (200, "OK");
                if (status == 200) Agent.DisplayName = string.IsNullOrWhiteSpace(newName) ? null : newName;
                SetDisplayNameReply?.Invoke(this,
                    new SetDisplayNameReplyEventArgs(status, reason, World.DisplayName(Agent)));
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds or changes a mute list entry; the grid sends the updated list.
        /// </summary>
        public void UpdateMuteListEntry(MuteType type, UUID id, string name, MuteFlags flags)
        {
            if (!_client.Network.Connected) return;
            lock (World)
            {
                Agent.Mutes.RemoveAll(mute => mute.ID == id.ToString() && mute.Name == name);
                Agent.Mutes.Add(new WorldMute { ID = id.ToString(), Name = name, Type = type, Flags = flags });
            }

            RequestMuteList();
        }

        public void RemoveMuteListEntry(UUID id, string name)
        {
            if (!_client.Network.Connected) return;
            lock (World) Agent.Mutes.RemoveAll(mute => mute.ID == id.ToString() && mute.Name == name);
            RequestMuteList();
        }
    }

    public partial class AvatarManager
    {
        /// <summary>
        /// Answers the display names of the agents the world knows; the others come back as bad keys.
        /// </summary>
        public Task GetDisplayNames(List<UUID> ids, Action<bool, AgentDisplayName[], UUID[]> callback,
            CancellationToken cancellationToken)
        {
            Reply(() =>
            {
                var names = ids.Select(World.FindAgent).Where(agent => agent is not null)
                    .Select(World.DisplayName).ToArray();
                callback(names.Length != 0, names, ids.Where(id => names.All(name => name.ID != id)).ToArray());
            });
            return Task.CompletedTask;
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        /// <summary>
        /// An agent's display name; without one set, the default is the agent's full name.
        /// </summary>
        public AgentDisplayName DisplayName(WorldAgent agent)
        {
            return new AgentDisplayName
            {
                ID = agent.Key, LegacyFirstName = agent.FirstName, LegacyLastName = agent.LastName,
                DisplayName = agent.DisplayName ?? $"{agent.FirstName} {agent.LastName}",
                IsDefaultDisplayName = agent.DisplayName is null
            };
        }
    }

    public partial class WorldAgent
    {
        public List<string> Animations { get; set; } = new();
        public string Access { get; set; } = "PG";
        public string DisplayName { get; set; }
    }

    public partial class WorldRegion
    {
        /// <summary>
        /// Whether the region is an infohub, where any agent may set home.
        /// </summary>
        public bool Infohub { get; set; }
    }
}
