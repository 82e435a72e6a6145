// Part of the stand-in for the OpenMetaverse library: the agent's movement controls, camera, seat,
// autopilot, teleports and lures. The controls are held by the client and reach the stand-in grid
// with each update, which the client also sends on its own ten times a second while connected;
// the grid then moves the agent and answers with a terse update of it.
using System;
using System.Linq;
using System.Threading;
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

    public partial class AgentManager
    {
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
                if (World.FindObject(Agent.Region, targetID) is not { } target) return;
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
        /// Teleports to where a landmark asset leads.
        /// </summary>
        public bool Teleport(UUID landmark)
        {
            if (!Client.Network.Connected) return Refuse("Not connected.");
            var target = World.Landmarks.FirstOrDefault(entry => entry.Key == landmark);
            return target is not null && World.FindRegion(target.Region) is { } region
                ? Arrive(region, new WorldAgent { At = target.At }.Position, Vector3.Zero)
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
            World.Place(Agent, region, position);
            Client.Network.Relocate(region);
            TeleportMessage = string.Empty;
            return true;
        }

        private bool Refuse(string message)
        {
            TeleportMessage = message;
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
        private const uint AtPosFlag = 1, AtNegFlag = 1 << 1, LeftPosFlag = 1 << 2, LeftNegFlag = 1 << 3,
            UpPosFlag = 1 << 4, UpNegFlag = 1 << 5, PitchPosFlag = 1 << 6, PitchNegFlag = 1 << 7,
            YawPosFlag = 1 << 8, YawNegFlag = 1 << 9, FastAtFlag = 1 << 10, FastLeftFlag = 1 << 11,
            FastUpFlag = 1 << 12, FlyFlag = 1 << 13, StopFlag = 1 << 14, FinishAnimFlag = 1 << 15,
            StandUpFlag = 1 << 16, SitOnGroundFlag = 1 << 17, MouselookFlag = 1 << 18, NudgeAtPosFlag = 1 << 19,
            NudgeAtNegFlag = 1 << 20, NudgeLeftPosFlag = 1 << 21, NudgeLeftNegFlag = 1 << 22,
            NudgeUpPosFlag = 1 << 23, NudgeUpNegFlag = 1 << 24, TurnLeftFlag = 1 << 25, TurnRightFlag = 1 << 26,
            AwayFlag = 1 << 27, LButtonDownFlag = 1 << 28, LButtonUpFlag = 1 << 29, MLButtonDownFlag = 1 << 30,
            MLButtonUpFlag = 1u << 31;

        private const int Tick = 100;
        private readonly GridClient _client;
        private readonly Timer _timer;
        private uint _controls;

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

        public bool AtPos { get => Get(AtPosFlag); set => Set(AtPosFlag, value); }
        public bool AtNeg { get => Get(AtNegFlag); set => Set(AtNegFlag, value); }
        public bool LeftPos { get => Get(LeftPosFlag); set => Set(LeftPosFlag, value); }
        public bool LeftNeg { get => Get(LeftNegFlag); set => Set(LeftNegFlag, value); }
        public bool UpPos { get => Get(UpPosFlag); set => Set(UpPosFlag, value); }
        public bool UpNeg { get => Get(UpNegFlag); set => Set(UpNegFlag, value); }
        public bool PitchPos { get => Get(PitchPosFlag); set => Set(PitchPosFlag, value); }
        public bool PitchNeg { get => Get(PitchNegFlag); set => Set(PitchNegFlag, value); }
        public bool YawPos { get => Get(YawPosFlag); set => Set(YawPosFlag, value); }
        public bool YawNeg { get => Get(YawNegFlag); set => Set(YawNegFlag, value); }
        public bool FastAt { get => Get(FastAtFlag); set => Set(FastAtFlag, value); }
        public bool FastLeft { get => Get(FastLeftFlag); set => Set(FastLeftFlag, value); }
        public bool FastUp { get => Get(FastUpFlag); set => Set(FastUpFlag, value); }
        public bool Fly { get => Get(FlyFlag); set => Set(FlyFlag, value); }
        public bool Stop { get => Get(StopFlag); set => Set(StopFlag, value); }
        public bool FinishAnim { get => Get(FinishAnimFlag); set => Set(FinishAnimFlag, value); }
        public bool StandUp { get => Get(StandUpFlag); set => Set(StandUpFlag, value); }
        public bool SitOnGround { get => Get(SitOnGroundFlag); set => Set(SitOnGroundFlag, value); }
        public bool Mouselook { get => Get(MouselookFlag); set => Set(MouselookFlag, value); }
        public bool NudgeAtPos { get => Get(NudgeAtPosFlag); set => Set(NudgeAtPosFlag, value); }
        public bool NudgeAtNeg { get => Get(NudgeAtNegFlag); set => Set(NudgeAtNegFlag, value); }
        public bool NudgeLeftPos { get => Get(NudgeLeftPosFlag); set => Set(NudgeLeftPosFlag, value); }
        public bool NudgeLeftNeg { get => Get(NudgeLeftNegFlag); set => Set(NudgeLeftNegFlag, value); }
        public bool NudgeUpPos { get => Get(NudgeUpPosFlag); set => Set(NudgeUpPosFlag, value); }
        public bool NudgeUpNeg { get => Get(NudgeUpNegFlag); set => Set(NudgeUpNegFlag, value); }
        public bool TurnLeft { get => Get(TurnLeftFlag); set => Set(TurnLeftFlag, value); }
        public bool TurnRight { get => Get(TurnRightFlag); set => Set(TurnRightFlag, value); }
        public bool Away { get => Get(AwayFlag); set => Set(AwayFlag, value); }
        public bool LButtonDown { get => Get(LButtonDownFlag); set => Set(LButtonDownFlag, value); }
        public bool LButtonUp { get => Get(LButtonUpFlag); set => Set(LButtonUpFlag, value); }
        public bool MLButtonDown { get => Get(MLButtonDownFlag); set => Set(MLButtonDownFlag, value); }
        public bool MLButtonUp { get => Get(MLButtonUpFlag); set => Set(MLButtonUpFlag, value); }

        private bool Get(uint flag)
        {
            return (_controls & flag) != 0;
        }

        private void Set(uint flag, bool value)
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
            Send(0f);
        }

        private void Update()
        {
            Send(UpdateInterval / 1000f);
        }

        private void Send(float seconds)
        {
            var network = _client.Network;
            if (!network.Connected || network.CurrentSim is not { } simulator) return;
            var agent = network.Agent;
            bool moved;
            lock (network.Grid.World)
            {
                if (StandUp)
                {
                    agent.Seat = 0;
                    agent.OnGround = false;
                }

                if (SitOnGround)
                {
                    agent.Seat = 0;
                    agent.OnGround = true;
                }

                agent.Rotation = BodyRotation;
                if (seconds == 0f) return;
                moved = agent.Step(simulator.Region, AtPos || NudgeAtPos, AtNeg || NudgeAtNeg,
                    UpPos || NudgeUpPos, UpNeg || NudgeUpNeg, Fly, AlwaysRun, seconds);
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
