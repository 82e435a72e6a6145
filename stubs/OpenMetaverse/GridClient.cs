// Part of the stand-in for the OpenMetaverse library: the client, holding one manager per area.
using System.Threading;

namespace OpenMetaverse
{
    public partial class GridClient
    {
        public GridClient(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
            Settings = new Settings();
            Network = new NetworkManager(this);
            Self = new AgentManager(this);
            Groups = new GroupManager(this);
            Avatars = new AvatarManager(this);
            Friends = new FriendsManager(this);
            Grid = new GridManager(this);
            Inventory = new InventoryManager(this);
        }

        internal CancellationToken CancellationToken { get; }
        public Settings Settings { get; private set; }
        public NetworkManager Network { get; }
        public AgentManager Self { get; }
        public GroupManager Groups { get; }
        public AvatarManager Avatars { get; }
        public FriendsManager Friends { get; }
        public GridManager Grid { get; }
        public InventoryManager Inventory { get; }

        public void Initialize(Settings settings)
        {
            Settings = settings;
        }
    }

    /// <summary>
    /// Client settings; the stand-in grid reads only LOGIN_TIMEOUT and USER_AGENT.
    /// </summary>
    public partial class Settings
    {
        public bool ALWAYS_REQUEST_PARCEL_DWELL;
        public bool ALWAYS_REQUEST_PARCEL_ACL;
        public bool ALWAYS_DECODE_OBJECTS;
        public bool ALWAYS_REQUEST_OBJECTS;
        public bool SEND_AGENT_APPEARANCE;
        public bool AVATAR_TRACKING;
        public bool OBJECT_TRACKING;
        public bool PARCEL_TRACKING;
        public bool SEND_AGENT_UPDATES;
        public bool DISABLE_AGENT_UPDATE_DUPLICATE_CHECK;
        public bool ENABLE_CAPS;
        public bool FETCH_MISSING_INVENTORY;
        public bool HTTP_INVENTORY;
        public bool USE_ASSET_CACHE;
        public string ASSET_CACHE_DIR;
        public bool ENABLE_AIS_CLIENT;
        public bool USE_INTERPOLATION_TIMER;
        public bool USE_HTTP_TEXTURES;
        public bool STORE_LAND_PATCHES;
        public bool ENABLE_SIMSTATS;
        public bool SEND_PINGS;
        public bool SEND_AGENT_THROTTLE;
        public bool USE_LLSD_LOGIN;
        public int LOGIN_TIMEOUT = 60000;
        public string USER_AGENT;
    }

    public static partial class Helpers
    {
        public enum LogLevel
        {
            None,
            Info,
            Warning,
            Error,
            Debug
        }
    }

    public static class Logger
    {
        public delegate void LogCallback(object message, Helpers.LogLevel level);

        public static event LogCallback OnLogMessage;

        internal static void Log(object message, Helpers.LogLevel level)
        {
            OnLogMessage?.Invoke(message, level);
        }
    }
}
