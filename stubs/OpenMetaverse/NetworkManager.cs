// Part of the stand-in for the OpenMetaverse library: login, logout and the region connection,
// answered by the in-process stand-in grid.
using System;
using System.Collections.Generic;
using System.Globalization;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class LoginParams
    {
        public string FirstName;
        public string LastName;
        public string Password;
        public string Channel;
        public string Version;
        public string URI;
        public string Start;
    }

    public enum LoginStatus
    {
        Failed = -1,
        None = 0,
        ConnectingToLogin,
        ReadingResponse,
        ConnectingToSim,
        Redirecting,
        Success
    }

    public partial class LoginProgressEventArgs(LoginStatus status, string message, string failReason) : EventArgs
    {
        public LoginStatus Status { get; } = status;
        public string Message { get; } = message;
        public string FailReason { get; } = failReason;
    }

    public partial class SimConnectedEventArgs(Simulator simulator) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
    }

    public partial class SimDisconnectedEventArgs(Simulator simulator, NetworkManager.DisconnectType reason) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public NetworkManager.DisconnectType Reason { get; } = reason;
    }

    public partial class EventQueueRunningEventArgs(Simulator simulator) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
    }

    public partial class EventQueueStoppedEventArgs(Simulator simulator) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
    }

    public partial class LoggedOutEventArgs(List<UUID> inventoryItems) : EventArgs
    {
        public List<UUID> InventoryItems { get; } = inventoryItems;
    }

    public partial class NetworkManager
    {
        public enum DisconnectType
        {
            ClientInitiated,
            ServerInitiated,
            NetworkTimeout,
            SimShutdown
        }

        private readonly GridClient _client;
        private readonly List<Simulator> _simulators = new();
        private readonly object _lock = new();

        internal NetworkManager(GridClient client)
        {
            _client = client;
        }

        internal StandInGrid Grid { get; private set; }
        internal WorldAgent Agent { get; private set; }
        public bool Connected { get; private set; }
        public Simulator CurrentSim { get; private set; }
        public string LoginMessage { get; private set; }

        public IEnumerable<Simulator> Simulators
        {
            get
            {
                lock (_lock) return _simulators.ToArray();
            }
        }

        public event EventHandler<LoginProgressEventArgs> LoginProgress;
        public event EventHandler<SimConnectedEventArgs> SimConnected;
        public event EventHandler<SimDisconnectedEventArgs> SimDisconnected;
        public event EventHandler<EventQueueRunningEventArgs> EventQueueRunning;
        public event EventHandler<EventQueueStoppedEventArgs> EventQueueStopped;
        public event EventHandler<LoggedOutEventArgs> LoggedOut;

        public static string StartLocation(string sim, int x, int y, int z)
        {
            return $"uri:{sim}&{x}&{y}&{z}";
        }

        public LoginParams DefaultLoginParams(string firstName, string lastName, string password, string channel,
            string version, string loginURI, string startLocation)
        {
            return new LoginParams
            {
                FirstName = firstName, LastName = lastName, Password = password, Channel = channel,
                Version = version, URI = loginURI, Start = startLocation
            };
        }

        /// <summary>
        /// Logs in to the stand-in grid at the login URI: the name and password must be an agent of
        /// its world, and the start location "home", "last" or a region of it.
        /// </summary>
        public bool Login(LoginParams loginParams)
        {
            LoginProgress?.Invoke(this, new LoginProgressEventArgs(LoginStatus.ConnectingToLogin, string.Empty, null));
            if (Connected) Shutdown(DisconnectType.ClientInitiated);
            if (!StandInGrid.TryConnect(loginParams.URI, out var grid, out var error))
                return Fail("connect", error);
            var agent = grid.World.FindAgent(loginParams.FirstName, loginParams.LastName);
            if (agent is null || agent.Password != loginParams.Password)
                return Fail("key", "Invalid first name, last name or password.");
            if (grid.World.IsOnline(agent))
                return Fail("presence", "This agent is already logged in.");
            if (!TryParseStart(grid.World, agent, loginParams.Start, out var region, out var position))
                return Fail("start", $"No region named by the start location {loginParams.Start}.");

            grid.World.SetOnline(agent, true);
            agent.Region = region.Name;
            agent.Position = position;
            Grid = grid;
            Agent = agent;
            Joined(grid, agent, loginParams);
            var simulator = new Simulator(_client, region);
            lock (_lock)
            {
                _simulators.Clear();
                _simulators.Add(simulator);
            }

            CurrentSim = simulator;
            simulator.Caps.IsEventQueueRunning = true;
            Connected = true;
            LoginMessage = grid.World.Welcome;
            Logger.Log($"Logged in {agent.FirstName} {agent.LastName} at {region.Name}", Helpers.LogLevel.Info);
            LoginProgress?.Invoke(this, new LoginProgressEventArgs(LoginStatus.Success, LoginMessage, null));
            SimConnected?.Invoke(this, new SimConnectedEventArgs(simulator));
            EventQueueRunning?.Invoke(this, new EventQueueRunningEventArgs(simulator));
            return true;
        }

        private bool Fail(string reason, string message)
        {
            LoginMessage = message;
            Logger.Log($"Login failed: {message}", Helpers.LogLevel.Warning);
            LoginProgress?.Invoke(this, new LoginProgressEventArgs(LoginStatus.Failed, message, reason));
            return false;
        }

        private static bool TryParseStart(World world, WorldAgent agent, string start, out WorldRegion region,
            out Vector3 position)
        {
            position = new Vector3(128, 128, 25);
            switch (start)
            {
                case "last" when agent.Region is not null:
                    region = world.FindRegion(agent.Region);
                    position = agent.Position;
                    return region is not null;
                case "home" or "last":
                    region = world.FindRegion(agent.Home);
                    return region is not null;
            }

            region = null;
            if (start is null || !start.StartsWith("uri:", StringComparison.Ordinal)) return false;
            var parts = start[4..].Split('&');
            region = world.FindRegion(parts[0]);
            if (parts.Length == 4 &&
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &&
                float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                position = new Vector3(x, y, z);
            return region is not null;
        }

        public void Logout()
        {
            if (!Connected) return;
            Disconnect(DisconnectType.ClientInitiated);
            LoggedOut?.Invoke(this, new LoggedOutEventArgs(new List<UUID>()));
        }

        public void Shutdown(DisconnectType type)
        {
            if (!Connected) return;
            Disconnect(type);
        }

        private void Disconnect(DisconnectType type)
        {
            var simulator = CurrentSim;
            simulator.Caps.IsEventQueueRunning = false;
            Grid.World.SetOnline(Agent, false);
            Connected = false;
            CurrentSim = null;
            lock (_lock) _simulators.Clear();
            EventQueueStopped?.Invoke(this, new EventQueueStoppedEventArgs(simulator));
            SimDisconnected?.Invoke(this, new SimDisconnectedEventArgs(simulator, type));
        }
    }
}
