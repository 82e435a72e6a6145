// Part of the stand-in for the OpenMetaverse library: the agent's movement controls, camera, seat,
// autopilot, teleports and lures. The controls are held by the client and reach the stand-in grid
// with each update, which the client also sends on its own ten times a second while connected;
// the grid then moves the agent and answers with a terse update of it.
using System;
using System.Linq;
using System.Threading;
using OpenMetaverse.Assets.AssetTypes;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class AvatarSitResponseEventArgs(UUID objectID, Vector3 sitPosition) : EventArgs
    {
        public UUID ObjectID { get; } = objectID;
        public Vector3 SitPosition { get; } = sitPosition;
    }

    public partial class AlertMessageEventArgs(string message) : EventArgs
    {
        public string Message { get; } = message;
    }

    [Flags]
    public enum AgentFlags : byte
    {
        None = 0
    }

    [Flags]
    public enum AgentState : byte
    {
        None = 0,
        Typing = 1 << 2
    }

    public partial class AgentManager
    {
        /// <summary>
        /// The controls an agent update holds, one bit each.
        /// </summary>
        [Flags]
        public enum ControlFlags : uint
        {
            NONE = 0,
            AGENT_CONTROL_AT_POS = 1,
            AGENT_CONTROL_AT_NEG = 1 << 1,
            AGENT_CONTROL_LEFT_POS = 1 << 2,
            AGENT_CONTROL_LEFT_NEG = 1 << 3,
            AGENT_CONTROL_UP_POS = 1 << 4,
            AGENT_CONTROL_UP_NEG = 1 << 5,
            AGENT_CONTROL_PITCH_POS = 1 << 6,
            AGENT_CONTROL_PITCH_NEG = 1 << 7,
            AGENT_CONTROL_YAW_POS = 1 << 8,
            AGENT_CONTROL_YAW_NEG = 1 << 9,
            AGENT_CONTROL_FAST_AT = 1 << 10,
            AGENT_CONTROL_FAST_LEFT = 1 << 11,
            AGENT_CONTROL_FAST_UP = 1 << 12,
            AGENT_CONTROL_FLY = 1 << 13,
            AGENT_CONTROL_STOP = 1 << 14,
            AGENT_CONTROL_FINISH_ANIM = 1 << 15,
            AGENT_CONTROL_STAND_UP = 1 << 16,
            AGENT_CONTROL_SIT_ON_GROUND = 1 << 17,
            AGENT_CONTROL_MOUSELOOK = 1 << 18,
            AGENT_CONTROL_NUDGE_AT_POS = 1 << 19,
            AGENT_CONTROL_NUDGE_AT_NEG = 1 << 20,
            AGENT_CONTROL_NUDGE_LEFT_POS = 1 << 21,
            AGENT_CONTROL_NUDGE_LEFT_NEG = 1 << 22,
            AGENT_CONTROL_NUDGE_UP_POS = 1 << 23,
            AGENT_CONTROL_NUDGE_UP_NEG = 1 << 24,
            AGENT_CONTROL_TURN_LEFT = 1 << 25,
            AGENT_CONTROL_TURN_RIGHT = 1 << 26,
            AGENT_CONTROL_AWAY = 1 << 27,
            AGENT_CONTROL_LBUTTON_DOWN = 1 << 28,
            AGENT_CONTROL_LBUTTON_UP = 1 << 29,
            AGENT_CONTROL_ML_LBUTTON_DOWN = 1 << 30,
            AGENT_CONTROL_ML_LBUTTON_UP = 1u << 31
        }

        private AgentMovement _movement;
        private uint _sitTarget;

        public event EventHandler<AvatarSitResponseEventArgs> AvatarSitResponse;
        public event EventHandler<AlertMessageEventArgs> AlertMessage;

        public AgentMovement Movement => _movement ??= new AgentMovement(Client);
        public uint LocalID => Agent?.LocalID ?? 0;
        public uint SittingOn => Agent?.Seat ?? 0;
        public Vector3 Velocity => Agent?.Velocity ?? Vector3.Zero;

        /// <summary>
        /// The point a metre ahead of the agent.
        /// </summary>
        public Vector3 LookAt => SimPosition + new Vector3(1f, 0f, 0f) * Movement.BodyRotation;

        /// <summary>
        /// Why the last teleport failed.
        /// </summary>
        public string TeleportMessage { get; private set; } = string.Empty;

        public void Stand()
        {
            Movement.SitOnGround = false;
            Movement.StandUp = true;
            Movement.SendUpdate(true);
            Movement.StandUp = false;
        }

        public void SitOnGround()
        {
            Movement.SitOnGround = true;
            Movement.SendUpdate(true);
        }

        /// <summary>
        /// Asks to sit on an object of the region: the grid answers with the seat, or with an alert
        /// when another avatar already sits there.
        /// </summary>
        public void RequestSit(UUID targetID, Vector3 offset)
        {
            Reply(() =>
            {
                if (World.FindRegion(Agent.Region)?.FindObject(targetID) is not { } target) return;
                if (World.AgentsIn(Agent.Region).Any(agent => agent != Agent && agent.Seat == target.LocalID))
                {
                    AlertMessage?.Invoke(this, new AlertMessageEventArgs("No room to sit here, try another spot."));
                    return;
                }

                _sitTarget = target.LocalID;
                AvatarSitResponse?.Invoke(this, new AvatarSitResponseEventArgs(target.Key, target.Position + offset));
            });
        }

        /// <summary>
        /// Sits on the object the last sit request was granted.
        /// </summary>
        public void Sit()
        {
            if (!Client.Network.Connected || _sitTarget == 0) return;
            lock (World)
            {
                SitChanged(Agent, _sitTarget);
                Agent.Seat = _sitTarget;
                Agent.OnGround = false;
                Agent.Velocity = Vector3.Zero;
            }
        }

        public void Fly(bool start)
        {
            Movement.Fly = start;
            Movement.SendUpdate(true);
        }

        public void Crouch(bool crouching)
        {
            Movement.UpNeg = crouching;
            Movement.SendUpdate(true);
        }

        public void Jump(bool jumping)
        {
            Movement.UpPos = jumping;
            Movement.FastUp = jumping;
            Movement.SendUpdate(true);
        }

        /// <summary>
        /// Walks the agent on its own to a global position.
        /// </summary>
        public void AutoPilot(double globalX, double globalY, double z)
        {
            if (!Client.Network.Connected) return;
            lock (World) Agent.AutoPilot = new Vector3d(globalX, globalY, z);
        }

        public void AutoPilotCancel()
        {
            if (!Client.Network.Connected) return;
            lock (World) Agent.AutoPilot = null;
        }

        /// <summary>
        /// Teleports to a position in the region with the handle; false, with the reason in
        /// TeleportMessage, when no region has it.
        /// </summary>
        public bool Teleport(ulong regionHandle, Vector3 position, Vector3 lookAt)
        {
            if (!Client.Network.Connected) return Refuse("Not connected.");
            return World.FindRegion(regionHandle) is { } region
                ? Arrive(region, position, lookAt)
                : Refuse("No region at that location.");
        }

        /// <summary>
        /// Teleports to where a landmark asset leads: a landmark the world seeds, else the region
        /// and position the asset holds.
        /// </summary>
        public bool Teleport(UUID landmark)
        {
            if (!Client.Network.Connected) return Refuse("Not connected.");
            var target = World.Landmarks.FirstOrDefault(entry => entry.Key == landmark);
            if (target is not null && World.FindRegion(target.Region) is { } region)
                return Arrive(region, new WorldAgent { At = target.At }.Position, Vector3.Zero);
            var asset = new AssetLandmark { AssetData = World.FindAsset(landmark)?.Bytes };
            return asset.Decode() && World.FindRegion(asset.RegionID) is { } place
                ? Arrive(place, asset.Position, Vector3.Zero)
                : Refuse("The landmark leads nowhere.");
        }

        /// <summary>
        /// Teleports to the middle of the agent's home region.
        /// </summary>
        public bool GoHome()
        {
            if (!Client.Network.Connected) return Refuse("Not connected.");
            return World.FindRegion(Agent.Home) is { } region
                ? Arrive(region, new Vector3(128f, 128f, 25f), Vector3.Zero)
                : Refuse("No home region.");
        }

        private bool Arrive(WorldRegion region, Vector3 position, Vector3 lookAt)
        {
            var previous = Client.Network.CurrentSim;
            World.Place(Agent, region, position);
            Client.Network.Relocate(region);
            TeleportMessage = string.Empty;
            Teleported(previous, position, null);
            return true;
        }

        private bool Refuse(string message)
        {
            TeleportMessage = message;
            Teleported(null, Vector3.Zero, message);
            return false;
        }

        public void SendTeleportLure(UUID targetID)
        {
            SendTeleportLure(targetID, string.Empty);
        }

        /// <summary>
        /// Offers another agent a teleport to where this agent stands.
        /// </summary>
        public void SendTeleportLure(UUID targetID, string message)
        {
            Send(targetID, message, InstantMessageDialog.RequestTeleport);
        }

        public void SendTeleportLureRequest(UUID targetID)
        {
            SendTeleportLureRequest(targetID, string.Empty);
        }

        /// <summary>
        /// Asks another agent to offer this agent a teleport.
        /// </summary>
        public void SendTeleportLureRequest(UUID targetID, string message)
        {
            Send(targetID, message, InstantMessageDialog.RequestLure);
        }

        private void Send(UUID targetID, string message, InstantMessageDialog dialog)
        {
            if (!Client.Network.Connected) return;
            World.Deliver(new WorldMessage
            {
                From = AgentID, FromName = Name, To = targetID, Message = message, Session = UUID.Random(),
                Dialog = dialog, Time = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Keeps the agent's own notes about another agent.
        /// </summary>
        public void UpdateProfileNotes(UUID agentID, string notes)
        {
            if (!Client.Network.Connected) return;
            lock (World) Agent.Notes[agentID.ToString()] = notes;
        }
    }

    public partial class NetworkManager
    {
        /// <summary>
        /// Moves the connection to another region, as a teleport does.
        /// </summary>
        internal void Relocate(WorldRegion region)
        {
            if (CurrentSim.Region == region) return;
            var simulator = new Simulator(_client, region);
            simulator.Caps.IsEventQueueRunning = true;
            lock (_lock)
            {
                _simulators.Clear();
                _simulators.Add(simulator);
            }

            CurrentSim = simulator;
        }
    }

    /// <summary>
    /// The agent's movement controls and rotation as the client holds them.
    /// </summary>
    public partial class AgentMovement
    {
        private const int Tick = 100;
        private readonly GridClient _client;
        private readonly Timer _timer;
        private AgentManager.ControlFlags _controls;

        internal AgentMovement(GridClient client)
        {
            _client = client;
            _timer = new Timer(_ => Update(), null, Tick, Tick);
        }

        public AgentCamera Camera { get; } = new();
        public Quaternion BodyRotation { get; set; } = Quaternion.Identity;
        public Quaternion HeadRotation { get; set; } = Quaternion.Identity;
        public bool AutoResetControls { get; set; } = true;
        public bool AlwaysRun { get; set; }
        public int UpdateInterval { get; set; } = Tick;

        public AgentManager.ControlFlags Flags { get => _controls; set => _controls = value; }
        public AgentState State;

        public bool AtPos { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_AT_POS); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_AT_POS, value); }
        public bool AtNeg { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_AT_NEG); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_AT_NEG, value); }
        public bool LeftPos { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_LEFT_POS); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_LEFT_POS, value); }
        public bool LeftNeg { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_LEFT_NEG); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_LEFT_NEG, value); }
        public bool UpPos { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_UP_POS); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_UP_POS, value); }
        public bool UpNeg { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_UP_NEG); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_UP_NEG, value); }
        public bool PitchPos { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_PITCH_POS); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_PITCH_POS, value); }
        public bool PitchNeg { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_PITCH_NEG); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_PITCH_NEG, value); }
        public bool YawPos { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_YAW_POS); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_YAW_POS, value); }
        public bool YawNeg { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_YAW_NEG); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_YAW_NEG, value); }
        public bool FastAt { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_FAST_AT); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_FAST_AT, value); }
        public bool FastLeft { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_FAST_LEFT); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_FAST_LEFT, value); }
        public bool FastUp { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_FAST_UP); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_FAST_UP, value); }
        public bool Fly { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_FLY); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_FLY, value); }
        public bool Stop { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_STOP); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_STOP, value); }
        public bool FinishAnim { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_FINISH_ANIM); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_FINISH_ANIM, value); }
        public bool StandUp { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_STAND_UP); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_STAND_UP, value); }
        public bool SitOnGround { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_SIT_ON_GROUND); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_SIT_ON_GROUND, value); }
        public bool Mouselook { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_MOUSELOOK); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_MOUSELOOK, value); }
        public bool NudgeAtPos { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_AT_POS); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_AT_POS, value); }
        public bool NudgeAtNeg { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_AT_NEG); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_AT_NEG, value); }
        public bool NudgeLeftPos { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_LEFT_POS); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_LEFT_POS, value); }
        public bool NudgeLeftNeg { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_LEFT_NEG); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_LEFT_NEG, value); }
        public bool NudgeUpPos { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_UP_POS); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_UP_POS, value); }
        public bool NudgeUpNeg { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_UP_NEG); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_UP_NEG, value); }
        public bool TurnLeft { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_TURN_LEFT); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_TURN_LEFT, value); }
        public bool TurnRight { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_TURN_RIGHT); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_TURN_RIGHT, value); }
        public bool Away { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_AWAY); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_AWAY, value); }
        public bool LButtonDown { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_LBUTTON_DOWN); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_LBUTTON_DOWN, value); }
        public bool LButtonUp { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_LBUTTON_UP); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_LBUTTON_UP, value); }
        public bool MLButtonDown { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_ML_LBUTTON_DOWN); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_ML_LBUTTON_DOWN, value); }
        public bool MLButtonUp { get => Get(AgentManager.ControlFlags.AGENT_CONTROL_ML_LBUTTON_UP); set => Set(AgentManager.ControlFlags.AGENT_CONTROL_ML_LBUTTON_UP, value); }

        private bool Get(AgentManager.ControlFlags flag)
        {
            return (_controls & flag) != 0;
        }

        private void Set(AgentManager.ControlFlags flag, bool value)
        {
            _controls = value ? _controls | flag : _controls & ~flag;
        }

        /// <summary>
        /// Turns the body and head to face a position of the region.
        /// </summary>
        public bool TurnToward(Vector3 target)
        {
            return TurnToward(target, true);
        }

        public bool TurnToward(Vector3 target, bool sendUpdate)
        {
            var offset = target - _client.Self.SimPosition;
            var rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.Atan2(offset.Y, offset.X));
            BodyRotation = rotation;
            HeadRotation = rotation;
            if (sendUpdate) SendUpdate(true);
            return true;
        }

        /// <summary>
        /// Sends the controls and rotation to the grid: it seats the agent on the ground or stands
        /// it up, turns it, and moves it as the controls say.
        /// </summary>
        public void SendUpdate(bool reliable)
        {
            Send(_controls, BodyRotation, 0f);
        }

        /// <summary>
        /// Sends one update with the given controls and rotation instead of the held ones; the grid
        /// keeps them until the next update.
        /// </summary>
        public void SendManualUpdate(AgentManager.ControlFlags controlFlags, Vector3 position, Vector3 forwardAxis,
            Vector3 leftAxis, Vector3 upAxis, Quaternion bodyRotation, Quaternion headRotation, float farClip,
            AgentFlags flags, AgentState state, bool reliable)
        {
            Send(controlFlags, bodyRotation, UpdateInterval / 1000f);
        }

        private void Update()
        {
            Send(_controls, BodyRotation, UpdateInterval / 1000f);
        }

        partial void Sent(WorldAgent agent);

        private static float Axis(AgentManager.ControlFlags controls, AgentManager.ControlFlags positive,
            AgentManager.ControlFlags negative)
        {
            return ((controls & positive) != 0 ? 1f : 0f) - ((controls & negative) != 0 ? 1f : 0f);
        }

        private void Send(AgentManager.ControlFlags controls, Quaternion rotation, float seconds)
        {
            var network = _client.Network;
            if (!network.Connected || network.CurrentSim is not { } simulator) return;
            var agent = network.Agent;
            bool moved;
            lock (network.Grid.World)
            {
                if ((controls & AgentManager.ControlFlags.AGENT_CONTROL_STAND_UP) != 0)
                {
                    _client.Self.SitChanged(agent, 0);
                    agent.Seat = 0;
                    agent.OnGround = false;
                }

                if ((controls & AgentManager.ControlFlags.AGENT_CONTROL_SIT_ON_GROUND) != 0)
                {
                    agent.Seat = 0;
                    agent.OnGround = true;
                }

                agent.Rotation = rotation;
                agent.State = State;
                Sent(agent);
                if (seconds == 0f) return;
                var push = new Vector3(
                    Axis(controls, AgentManager.ControlFlags.AGENT_CONTROL_AT_POS | AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_AT_POS,
                        AgentManager.ControlFlags.AGENT_CONTROL_AT_NEG | AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_AT_NEG),
                    Axis(controls, AgentManager.ControlFlags.AGENT_CONTROL_LEFT_POS | AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_LEFT_POS,
                        AgentManager.ControlFlags.AGENT_CONTROL_LEFT_NEG | AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_LEFT_NEG),
                    Axis(controls, AgentManager.ControlFlags.AGENT_CONTROL_UP_POS | AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_UP_POS,
                        AgentManager.ControlFlags.AGENT_CONTROL_UP_NEG | AgentManager.ControlFlags.AGENT_CONTROL_NUDGE_UP_NEG));
                moved = agent.Step(simulator.Region, push, (controls & AgentManager.ControlFlags.AGENT_CONTROL_FLY) != 0,
                    AlwaysRun, seconds);
            }

            if (moved) _client.Objects.Moved(simulator, agent);
        }
    }

    /// <summary>
    /// The agent's camera: where it is, its axes and how far it sees.
    /// </summary>
    public partial class AgentCamera
    {
        public Vector3 Position { get; set; }
        public Vector3 AtAxis { get; set; } = new(1f, 0f, 0f);
        public Vector3 LeftAxis { get; set; } = new(0f, 1f, 0f);
        public Vector3 UpAxis { get; set; } = Vector3.UnitZ;
        public float Far { get; set; } = 64f;
    }
}
