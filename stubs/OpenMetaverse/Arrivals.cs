// Part of the stand-in for the OpenMetaverse library: what the stand-in grid tells the client when a
// teleport ends: its progress, and on arrival in another region the change of region, its event
// queue, the avatars and objects there, the camera's bounds and the agent's data.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OpenMetaverse.Packets;
using OpenMetaverse.Primitives;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public enum TeleportStatus
    {
        None,
        Start,
        Progress,
        Failed,
        Finished,
        Cancelled
    }

    [Flags]
    public enum TeleportFlags : uint
    {
        Default = 0,
        ViaLure = 1 << 2,
        ViaLandmark = 1 << 3,
        ViaLocation = 1 << 4,
        ViaHome = 1 << 5
    }

    public partial class TeleportEventArgs(string message, TeleportStatus status, TeleportFlags flags) : EventArgs
    {
        public string Message { get; } = message;
        public TeleportStatus Status { get; } = status;
        public TeleportFlags Flags { get; } = flags;

        /// <summary>
        /// The region the agent arrived in, when the teleport finished.
        /// </summary>
        public Simulator Simulator { get; init; }

        public Vector3? Position { get; init; }
    }

    public partial class SimChangedEventArgs(Simulator previousSimulator) : EventArgs
    {
        public Simulator PreviousSimulator { get; } = previousSimulator;
    }

    public partial class SimConnectingEventArgs(Simulator simulator) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public bool Cancel { get; set; }
    }

    public partial class RegionCrossedEventArgs(Simulator oldSimulator, Simulator newSimulator) : EventArgs
    {
        public Simulator OldSimulator { get; } = oldSimulator;
        public Simulator NewSimulator { get; } = newSimulator;
    }

    /// <summary>
    /// The avatars that came into the region, with where they stand, and those that left it.
    /// </summary>
    public partial class CoarseLocationUpdateEventArgs(Simulator simulator,
        ConcurrentDictionary<UUID, string> newEntries, List<UUID> removedEntries) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public ConcurrentDictionary<UUID, string> NewEntries { get; } = newEntries;
        public List<UUID> RemovedEntries { get; } = removedEntries;
    }

    public partial class AvatarUpdateEventArgs(Simulator simulator, Avatar avatar, ushort timeDilation, bool isNew)
        : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public Avatar Avatar { get; } = avatar;
        public bool IsNew { get; } = isNew;
    }

    /// <summary>
    /// The plane that bounds the agent's camera where it stands.
    /// </summary>
    public partial class CameraConstraintEventArgs(Vector4 collidePlane) : EventArgs
    {
        public Vector4 CollidePlane { get; } = collidePlane;

        public override string ToString()
        {
            return CollidePlane.ToString();
        }
    }

    public partial class PacketReceivedEventArgs(Packet packet, Simulator simulator) : EventArgs
    {
        public Packet Packet { get; } = packet;
        public Simulator Simulator { get; } = simulator;
    }

    public partial class AgentManager
    {
        public event EventHandler<TeleportEventArgs> TeleportProgress;
        public event EventHandler<RegionCrossedEventArgs> RegionCrossed;
        public event EventHandler<CameraConstraintEventArgs> CameraConstraint;

        /// <summary>
        /// Tells how a teleport ended; on arrival in another region, the region tells the rest.
        /// </summary>
        private void Teleported(Simulator previous, Vector3 position, string failure)
        {
            Reply(() =>
            {
                var current = _client.Network.CurrentSim;
                if (failure is not null)
                {
                    TeleportProgress?.Invoke(this,
                        new TeleportEventArgs(failure, TeleportStatus.Failed, TeleportFlags.ViaLocation));
                    return;
                }

                TeleportProgress?.Invoke(this, new TeleportEventArgs("Teleport finished", TeleportStatus.Finished,
                    TeleportFlags.ViaLocation) { Simulator = current, Position = position });
                if (previous is null || previous == current) return;
                _client.Network.Changed(previous, current);
                _client.Grid.Arrived(previous, current);
                _client.Objects.Arrived(current);
                CameraConstraint?.Invoke(this, new CameraConstraintEventArgs(
                    new Vector4(0f, 0f, 1f, -current.Region.TerrainHeight(position.X, position.Y))));
                _client.Network.AgentData(current);
            });
        }
    }

    public partial class NetworkManager
    {
        private readonly ConcurrentDictionary<PacketType, EventHandler<PacketReceivedEventArgs>> _callbacks = new();

        public event EventHandler<SimChangedEventArgs> SimChanged;
        public event EventHandler<SimConnectingEventArgs> SimConnecting;

        public void RegisterCallback(PacketType type, EventHandler<PacketReceivedEventArgs> callback)
        {
            _callbacks.AddOrUpdate(type, callback, (_, callbacks) => callbacks + callback);
        }

        public void UnregisterCallback(PacketType type, EventHandler<PacketReceivedEventArgs> callback)
        {
            _callbacks.AddOrUpdate(type, _ => null, (_, callbacks) => callbacks - callback);
        }

        /// <summary>
        /// The agent left one region for another: the new one connects and runs its event queue, the
        /// old one stops.
        /// </summary>
        internal void Changed(Simulator previous, Simulator current)
        {
            SimConnecting?.Invoke(this, new SimConnectingEventArgs(current));
            SimConnected?.Invoke(this, new SimConnectedEventArgs(current));
            EventQueueRunning?.Invoke(this, new EventQueueRunningEventArgs(current));
            EventQueueStopped?.Invoke(this, new EventQueueStoppedEventArgs(previous));
            SimChanged?.Invoke(this, new SimChangedEventArgs(previous));
        }

        /// <summary>
        /// The region sends the agent its name, active group, title and powers there.
        /// </summary>
        internal void AgentData(Simulator simulator)
        {
            if (!_callbacks.TryGetValue(PacketType.AgentDataUpdate, out var callbacks) || callbacks is null) return;
            var group = Agent.ActiveGroup is { } key ? Grid.World.FindGroup(UUID.Parse(key)) : null;
            var member = group?.Member(Agent.Key);
            callbacks(this, new PacketReceivedEventArgs(new AgentDataUpdatePacket
            {
                AgentData = new AgentDataUpdatePacket.AgentDataBlock
                {
                    AgentID = Agent.Key, FirstName = Encoding.UTF8.GetBytes(Agent.FirstName),
                    LastName = Encoding.UTF8.GetBytes(Agent.LastName), ActiveGroupID = group?.Key ?? UUID.Zero,
                    GroupTitle = Encoding.UTF8.GetBytes(member?.Title ?? string.Empty),
                    GroupPowers = group?.PowersOf(Agent.Key) ?? 0
                }
            }, simulator));
        }
    }

    public partial class GridManager
    {
        public event EventHandler<CoarseLocationUpdateEventArgs> CoarseLocationUpdate;

        /// <summary>
        /// The map of the new region shows its avatars; those of the old one are gone.
        /// </summary>
        internal void Arrived(Simulator previous, Simulator current)
        {
            var others = World.AgentsIn(current.Name).Where(agent => agent != Agent).ToList();
            var left = World.AgentsIn(previous.Name).Where(agent => agent != Agent).Select(agent => agent.Key).ToList();
            CoarseLocationUpdate?.Invoke(this, new CoarseLocationUpdateEventArgs(current,
                new ConcurrentDictionary<UUID, string>(others.Select(agent =>
                    new KeyValuePair<UUID, string>(agent.Key, agent.Position.ToString()))), left));
        }
    }

    public partial class ObjectManager
    {
        public event EventHandler<AvatarUpdateEventArgs> AvatarUpdate;

        /// <summary>
        /// The new region sends the objects and the other avatars in it.
        /// </summary>
        internal void Arrived(Simulator simulator)
        {
            var region = simulator.Region;
            foreach (var worldObject in region.Objects.ToList())
                ObjectUpdate?.Invoke(this, new PrimEventArgs(simulator, worldObject.ToPrimitive(region), 0, true, false));
            foreach (var agent in World.AgentsIn(simulator.Name).Where(agent => agent != Agent))
                AvatarUpdate?.Invoke(this, new AvatarUpdateEventArgs(simulator, agent.ToAvatar(region), 0, true));
        }
    }
}

namespace OpenMetaverse.Packets
{
    public enum PacketType
    {
        Default,
        AgentDataUpdate
    }

    public sealed class AgentDataUpdatePacket : Packet
    {
        public AgentDataBlock AgentData;

        public sealed class AgentDataBlock
        {
            public UUID AgentID;
            public byte[] FirstName;
            public byte[] LastName;
            public byte[] GroupTitle;
            public UUID ActiveGroupID;
            public ulong GroupPowers;
        }
    }
}
