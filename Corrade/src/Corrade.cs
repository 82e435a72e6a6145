/*
 * Runs a grid client bot: the Corrade class extends the OpenMetaverse GridClient, configures it in
 * its constructor, builds caches, servers and plugin assembly collections in Start, and then
 * either keeps the grid session alive or waits for cancellation. One configuration instance and
 * one cancellation token are handed to every component, and reloads change that instance through
 * Apply rather than replacing it. Corrade and OpenMetaverse log events become "logs" notifications
 * once Start attaches the handlers, and Dispose detaches them before tearing components down. Stop
 * declines pending inventory offers, logs out and waits for running work. CorradeEstateTask copies
 * an estate task entry and adds region and type fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Audibles;
using Corrade.Cache;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Grid;
using Corrade.Groups;
using Corrade.Helpers.Events;
using Corrade.Logging;
using Corrade.Notifications;
using Corrade.Properties;
using Corrade.RLV;
using Corrade.Servers.HTTP;
using Corrade.Servers.MQTT;
using Corrade.Servers.TCP;
using Corrade.Servers.UDP;
using Corrade.Servers.WebSockets;
using Corrade.Tracking;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Structures;
using Strings = Corrade.Properties.Strings;

namespace Corrade
{
    public class Corrade : GridClient, IDisposable
    {
        /// <summary>
        /// Passed to the base client and to every component built in Start; cancelling it ends both
        /// the AutoConnect wait and MaintainGridConnection, which makes Start return.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly Log _log;
        private readonly OpenMetaverseLog _openMetaverseLog;
        /// <summary>
        /// Assigned only in the constructor; reloads call Apply on this same object instead of
        /// swapping it, so every component handed this reference in Start sees edited values.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Guards Dispose so a second call does nothing.
        /// </summary>
        private bool _disposedValue;
        /// <summary>
        /// Created in Start next to the other servers and disposed with them, but not exposed as a
        /// property.
        /// </summary>
        private HTTPServer _httpServer;

        /// <summary>
        /// Set while a logs notification is delivered, so the lines its delivery writes do not
        /// become logs notifications of their own.
        /// </summary>
        private static readonly AsyncLocal<bool> _deliveringLog = new();

        public Corrade(CorradeConfiguration.CorradeConfiguration configuration, Log log,
            OpenMetaverseLog openMetaverseLog, CancellationToken cancellationToken) : base(cancellationToken)
        {
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            _log = log;
            _openMetaverseLog = openMetaverseLog;
            // Thread-safe collections are created here rather than in Start, so they exist as soon
            // as the object does and can be filled from several threads without locking.
            RLVRules = new ConcurrentBag<RLVRule>();
            CurrentInventoryDirectory = new ConcurrentDictionary<CorradeConfiguration.Group, InventoryFolder>();
            // These settings go to the base client's Initialize in one step; they turn on tracking
            // of avatars, objects and parcels, the asset cache under Files.AssetCacheDirectory,
            // capabilities and HTTP inventory, and they select the non-LLSD login path.
            var settings = new Settings
            {
                ALWAYS_REQUEST_PARCEL_DWELL = true,
                ALWAYS_REQUEST_PARCEL_ACL = true,
                ALWAYS_DECODE_OBJECTS = true,
                ALWAYS_REQUEST_OBJECTS = true,
                SEND_AGENT_APPEARANCE = true,
                AVATAR_TRACKING = true,
                OBJECT_TRACKING = true,
                PARCEL_TRACKING = true,
                SEND_AGENT_UPDATES = true,
                DISABLE_AGENT_UPDATE_DUPLICATE_CHECK = true,
                ENABLE_CAPS = true,
                FETCH_MISSING_INVENTORY = true,
                HTTP_INVENTORY = true,
                USE_ASSET_CACHE = true,
                ASSET_CACHE_DIR = Files.AssetCacheDirectory,
                ENABLE_AIS_CLIENT = true,
                USE_INTERPOLATION_TIMER = true,
                USE_HTTP_TEXTURES = true,
                STORE_LAND_PATCHES = true,
                ENABLE_SIMSTATS = true,
                SEND_PINGS = true,
                SEND_AGENT_THROTTLE = true,
                USE_LLSD_LOGIN = false,
                LOGIN_TIMEOUT = 60 * 1000, /* Timeout the login in a minute. */
                USER_AGENT = "Corrade"
            };
            // Runs before any component exists; Start builds the caches, servers and assemblies on
            // top of the client prepared here.
            Initialize(settings);
        }

        /// <summary>
        /// Most of these are null until Start creates them and become null again after Dispose,
        /// which is why the log handlers and Dispose check for null before use.
        /// </summary>
        public GroupHTTPClients GroupHTTPClients { get; set; }
        public NotificationBindings NotificationBindings { get; set; }
        public EventAssemblies EventAssemblies { get; set; }
        public TrackedAssemblies TrackedAssemblies { get; set; }
        public AudibleAssemblies AudibleAssemblies { get; set; }
        public BehaviourAssemblies BehaviourAssemblies { get; set; }
        public ChatLogs.ChatAssemblies ChatAssemblies { get; set; }
        public Commands.CommandAssemblies CommandAssemblies { get; set; }
        public Sifts.SiftAssemblies SiftAssemblies { get; set; }
        public Dialogs.DialogAssemblies DialogAssemblies { get; set; }
        public NotificationAssemblies NotificationAssemblies { get; set; }
        public RLVParser RLVParser { get; set; }
        public GroupMemberCache GroupMemberCache { get; set; }
        public MapFriendCache MapFriendCache { get; set; }
        public Heartbeat Heartbeat { get; set; }
        public MQTTServer MQTTServer { get; set; }
        public TCPServer TCPServer { get; set; }
        public UDPServer UDPServer { get; set; }
        public WebSocketsServer WebSocketsServer { get; set; }

        public ConcurrentDictionary<CorradeConfiguration.Group, InventoryFolder> CurrentInventoryDirectory { get; set; }
        public Authentication Authentication { get; set; }
        public Throttle ThrottleTeleport { get; set; }
        public Throttle ThrottleLandSearch { get; set; }
        public ConcurrentBag<RLVRule> RLVRules { get; set; }
        public AgentCache AgentCache { get; set; }
        public GroupCache GroupCache { get; set; }
        public RegionCache RegionCache { get; set; }
        public MuteCache MuteCache { get; set; }
        public CurrentGroupsCache CurrentGroupsCache { get; set; }

        /// <summary>
        /// Forwards with disposing set to true; no finalizer is declared, so the false branch is
        /// never taken from within this class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
                if (disposing)
                {
                    // The log handlers are detached first so no log line can reach
                    // NotificationAssemblies while it and the other components are being disposed.
                    Logger.OnLogMessage -= OnLogOpenMetaverseMessage;
                    LogExtensions.OnLogMessage -= OnLogCorradeMessage;
                    // Each component is disposed and then set to null, so any later callback that
                    // checks for null skips the torn-down object instead of using it.
                    ThrottleTeleport?.Dispose();
                    ThrottleTeleport = null;
                    ThrottleLandSearch?.Dispose();
                    ThrottleLandSearch = null;
                    Heartbeat?.Dispose();
                    Heartbeat = null;
                    CommandAssemblies?.Dispose();
                    CommandAssemblies = null;
                    NotificationAssemblies?.Dispose();
                    NotificationAssemblies = null;
                    BehaviourAssemblies?.Dispose();
                    BehaviourAssemblies = null;
                    SiftAssemblies?.Dispose();
                    SiftAssemblies = null;
                    AudibleAssemblies?.Dispose();
                    AudibleAssemblies = null;
                    ChatAssemblies?.Dispose();
                    ChatAssemblies = null;
                    EventAssemblies?.Dispose();
                    EventAssemblies = null;
                    TrackedAssemblies?.Dispose();
                    TrackedAssemblies = null;
                    DialogAssemblies?.Dispose();
                    DialogAssemblies = null;
                    MapFriendCache?.Dispose();
                    MapFriendCache = null;
                    GroupMemberCache?.Dispose();
                    GroupMemberCache = null;
                    CurrentGroupsCache?.Dispose();
                    CurrentGroupsCache = null;
                    MuteCache?.Dispose();
                    MuteCache = null;
                    RegionCache?.Dispose();
                    RegionCache = null;
                    GroupCache?.Dispose();
                    GroupCache = null;
                    AgentCache?.Dispose();
                    AgentCache = null;
                    ThrottleLandSearch?.Dispose();
                    ThrottleLandSearch = null;
                    ThrottleTeleport?.Dispose();
                    ThrottleTeleport = null;
                    RLVParser?.Dispose();
                    RLVParser = null;
                    GroupHTTPClients?.Dispose();
                    GroupHTTPClients = null;
                    WebSocketsServer?.Dispose();
                    WebSocketsServer = null;
                    _httpServer?.Dispose();
                    _httpServer = null;
                    MQTTServer?.Dispose();
                    MQTTServer = null;
                    TCPServer?.Dispose();
                    TCPServer = null;
                    UDPServer?.Dispose();
                    UDPServer = null;
                }

            // Set whether or not disposing is true, so any further call skips all the disposal
            // work.
            _disposedValue = true;
        }

        /// <summary>
        /// An async void event handler: an exception thrown by Execute is not observed by the
        /// raiser. Messages are dropped when no Corrade log exists, notifications are not yet
        /// created or already disposed, or they were written while delivering a logs notification.
        /// </summary>
        private async void OnLogCorradeMessage(object message, Logging.LogLevel level)
        {
            // The check on _deliveringLog must come before anything else so a line written during
            // delivery returns here without starting another notification.
            if (message == null || _log == null || _deliveringLog.Value) return;
            // AsyncLocal values flow into the calls and continuations started from this point, so
            // any logging done inside Execute runs with the flag already true and is rejected by
            // the check above, while other threads keep their own false value.
            _deliveringLog.Value = true;
            /*
             * Trigger Corrade log notifications.
             */
            if (NotificationAssemblies != null)
                await NotificationAssemblies.Execute("logs", LogEntity.Corrade, level,
                    message);
        }

        /// <summary>
        /// Forwards OpenMetaverse library log lines as "logs" notifications under the OpenMetaverse
        /// entity; like the Corrade handler it is async void, so a failure inside Execute is not
        /// seen by the event raiser.
        /// </summary>
        private async void OnLogOpenMetaverseMessage(object message, OpenMetaverse.Helpers.LogLevel level)
        {
            if (message == null || _openMetaverseLog == null) return;
            /*
             * Trigger OpenMetaverse log notifications.
             */
            if (NotificationAssemblies != null)
                await NotificationAssemblies.Execute("logs", LogEntity.OpenMetaverse,
                    level, message);
        }

        /// <summary>
        /// Applies an edited configuration file to the running configuration, so every component
        /// that follows PropertyChanged sees the change.
        /// </summary>
        private async void OnConfigurationFileChanged(object sender, ConfigurationFileChangedEventArgs e)
        {
            // Raised by every ConfigurationFileChanged event assembly that Start subscribed to.
            _log.Info(new LogMessage(Strings.Attempting_to_apply_configuration));
            var (loaded, configuration) =
                await Serialization.CorradeConfiguration.Extensions.LoadConfigurationFile(
                    Files.CorradeConfigurationFile, _log);
            // A failed load leaves the running configuration untouched; Apply is only reached with
            // a configuration that loaded.
            if (!loaded) return;
            _configuration.Apply(configuration);
            _log.Info(new LogMessage(Strings.Configuration_applied));
        }

        /// <summary>
        /// Start Corrade and attempt to keep Corrade connected to the grid.
        /// </summary>
        /// <returns></returns>
        public async Task Start()
        {
            // Culture is set before any component is built, so everything created afterwards and
            // every new thread without its own culture uses the chosen formatting and UI language.
            _log.Info(new LogMessage(Strings.You_are_running_a_release_build));
            _log.Info(new LogMessage(Strings.Starting_Corrade_service,
                Constants.Corrade.CorradeVersion));

            // A configured Language is tried first; an empty one falls back to the machine's
            // installed UI culture in the else branch.
            if (!string.IsNullOrEmpty(_configuration.Language))
                try
                {
                    // CultureInfo rejects an unknown name with an exception, which the catch turns
                    // into a warning and an en-US fallback instead of stopping startup.
                    var newCurrentCulture = new System.Globalization.CultureInfo(_configuration.Language);
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = newCurrentCulture;
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = newCurrentCulture;
                    System.Threading.Thread.CurrentThread.CurrentCulture = newCurrentCulture;
                }
                catch (Exception ex)
                {
                    _log.Warn(new LogMessage(Strings.Unable_to_set_language,
                        ex.Message));

                    var newCurrentCulture = new System.Globalization.CultureInfo(@"en-US");
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = newCurrentCulture;
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = newCurrentCulture;
                    System.Threading.Thread.CurrentThread.CurrentCulture = newCurrentCulture;
                }
            else
            {
                // The installed UI culture is used for both the formatting and UI defaults, so an
                // unset Language follows the operating system.
                var newCurrentCulture = System.Globalization.CultureInfo.InstalledUICulture;
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = newCurrentCulture;
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = newCurrentCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = newCurrentCulture;
            }

            // Every component gets this client, the shared configuration, the log and the token;
            // the caches get their own file paths, and the group member and map friend caches also
            // get update intervals and a services timeout.
            GroupHTTPClients = new GroupHTTPClients(this, _configuration, _log, _cancellationToken);
            Authentication = new Authentication(this, _configuration, _log, _cancellationToken);
            AgentCache = new AgentCache(this, Files.CacheAgentFilePath, _log, _cancellationToken);
            GroupCache = new GroupCache(this, Files.CacheGroupFilePath, _log, _cancellationToken);
            RegionCache = new RegionCache(this, Files.CacheRegionFilePath, _log, _cancellationToken);
            MuteCache = new MuteCache(this, _configuration, Files.CacheMuteFilePath, _log, _cancellationToken);
            CurrentGroupsCache =
                new CurrentGroupsCache(this, _configuration, Files.CacheCurrentGroupFilePath, _log, _cancellationToken);
            GroupMemberCache = new GroupMemberCache(this, _configuration,
                Files.CacheGroupMembersFilePath, Constants.Corrade.groupMembersUpdateInterval,
                Constants.Corrade.servicesTimeout, _log, _cancellationToken);
            MapFriendCache =
                new MapFriendCache(this, Files.CacheMapFriendFilePath, Constants.Corrade.mapFriendsUpdateInterval,
                    Constants.Corrade.servicesTimeout, _log, _cancellationToken);
            _httpServer = new HTTPServer(this, _configuration, _log, _cancellationToken);
            MQTTServer = new MQTTServer(this, _configuration, _log, _cancellationToken);
            TCPServer = new TCPServer(this, _configuration, _log, _cancellationToken);
            UDPServer = new UDPServer(this, _configuration, _log, _cancellationToken);
            WebSocketsServer = new WebSocketsServer(this, _configuration, _log, _cancellationToken);
            NotificationBindings = new NotificationBindings(this, _configuration, _log, _cancellationToken);
            SiftAssemblies = new Sifts.SiftAssemblies(this, _configuration, _log, _cancellationToken);
            CommandAssemblies = new Commands.CommandAssemblies(this, _configuration, _log, _cancellationToken);
            BehaviourAssemblies = new BehaviourAssemblies(this, _configuration, _log, _cancellationToken);
            NotificationAssemblies = new NotificationAssemblies(this, _configuration, _log, _cancellationToken);
            ChatAssemblies = new ChatLogs.ChatAssemblies(this, _configuration, _log, _cancellationToken);
            DialogAssemblies = new Dialogs.DialogAssemblies(this, _configuration, _log, _cancellationToken);
            AudibleAssemblies = new AudibleAssemblies(this, _configuration, _log, _cancellationToken);
            TrackedAssemblies = new TrackedAssemblies(this, _configuration, _log, _cancellationToken);
            EventAssemblies = new EventAssemblies(this, _configuration, _log, _cancellationToken);
            // Only event assemblies of type ConfigurationFileChanged are hooked, so a file edit
            // reaches OnConfigurationFileChanged through them and nothing else.
            foreach (var configurationFileChanged in EventAssemblies.OfType<ConfigurationFileChanged>())
                configurationFileChanged.OnConfigurationFileChanged += OnConfigurationFileChanged;
            // RLVParser is the one component built without the cancellation token.
            RLVParser = new RLVParser(this, _configuration, _log);
            Heartbeat = new Heartbeat(this, _log, _cancellationToken);
            // Both throttles are disposed in Dispose with the other components.
            ThrottleTeleport = new Throttle(10, 15);
            ThrottleLandSearch = new Throttle(1, 5);

            /* Attach to log notifications. */
            Logger.OnLogMessage += OnLogOpenMetaverseMessage;
            // The log handlers are attached last, after NotificationAssemblies exists, so log
            // lines written while components are built do not reach a half-built object.
            LogExtensions.OnLogMessage += OnLogCorradeMessage;

            /* Start the connection maintenance thread if requested. */
            switch (_configuration.AutoConnect)
            {
                // With AutoConnect off no login is made; Start just stays pending until the token
                // is cancelled.
                case false:
                    var tcs = new TaskCompletionSource();
                    // Register runs the callback at once when the token is already cancelled, so
                    // Start also returns immediately in that case.
                    _cancellationToken.Register(() => tcs.TrySetResult());
                    await tcs.Task;
                    break;
                default:
                    // Keeps the session alive with a 60,000 ms limit used both for the lag check
                    // and for the event queue wait, and returns only when cancelled or when the
                    // loop fails.
                    await MaintainGridConnection(_cancellationToken, 60 * 1000);
                    break;
            }
        }

        /// <summary>
        /// Stop Corrade from running and log out.
        /// </summary>
        public async Task Stop()
        {
            // Nothing is done unless a live session with a current simulator exists; in that case
            // no commands or notifications are awaited either.
            if (Network is null || !Network.Connected || Network.CurrentSim is null)
                return;

            // Offers are declined before logging out because the decline messages use Self and
            // Network.CurrentSim, which need the live session.
            try
            {
                RemoveOfferedInventoryItems();
            }
            catch (Exception ex)
            {
                _log.Warn(new LogMessage(Strings.Could_not_reject_inventory_offers, ex.Message));
            }

            try
            {
                // A failed logout is only logged; Shutdown below still runs, so the network side
                // is closed either way.
                Network.Logout();
            }
            catch (Exception ex)
            {
                _log.Warn(new LogMessage(Strings.Could_not_log_out_gracefully, ex.Message));
            }

            Network.Shutdown(NetworkManager.DisconnectType.ClientInitiated);

            // Wait for all commands and notifications to finish executing.
            var remainingTasks = new List<Task>();
            // Snapshots the tasks running at this moment; work started after these lines is not
            // awaited.
            remainingTasks.AddRange(CommandAssemblies.ExecutingCommands);
            remainingTasks.AddRange(NotificationAssemblies.ExecutingNotifications);
            await Task.WhenAll(remainingTasks);
        }

        /// <summary>
        /// Declines every tracked offer whose arguments are InventoryObjectOfferedEventArgs,
        /// replying with the decline dialog that matches the offer kind.
        /// </summary>
        public void RemoveOfferedInventoryItems()
        {
            // remove any inventory tasks
            foreach (var item in TrackedAssemblies.List<InventoryOffer>())
                if (item.Args is InventoryObjectOfferedEventArgs InventoryItemArgs)
                {
                    // Accept is cleared before ProcessedEvent is set below, so the declined
                    // decision is already in place when the event is signalled.
                    InventoryItemArgs.Accept = false; // mark declined
                    // Only the two offer dialogs get a decline message; any other dialog value
                    // still has Accept cleared and ProcessedEvent set, but sends nothing.
                    switch (InventoryItemArgs.Offer.Dialog)
                    {
                        case InstantMessageDialog.InventoryOffered:
                            // The reply goes back on the offer's own IM session and addresses the
                            // sender, with empty text and an empty binary bucket.
                            Self.InstantMessage(Self.Name, InventoryItemArgs.Offer.FromAgentID, string.Empty,
                                InventoryItemArgs.Offer.IMSessionID, InstantMessageDialog.InventoryDeclined,
                                InstantMessageOnline.Offline, Self.SimPosition, Network.CurrentSim.RegionID,
                                Utils.EmptyBytes);
                            break;
                        case InstantMessageDialog.TaskInventoryOffered:
                            Self.InstantMessage(Self.Name, InventoryItemArgs.Offer.FromAgentID, string.Empty,
                                InventoryItemArgs.Offer.IMSessionID, InstantMessageDialog.TaskInventoryDeclined,
                                InstantMessageOnline.Offline, Self.SimPosition, Network.CurrentSim.RegionID,
                                Utils.EmptyBytes);
                            break;
                    }

                    item.ProcessedEvent.Set(); // processed
                }
        }

        /// <summary>
        /// Attempts to reconnect to the grid during failure.
        /// </summary>
        private async Task MaintainGridConnection(CancellationToken cancellationToken, int millisecondsTimeout)
        {
            // Handle inadvertent cancellation by a higher-level token
            try
            {
                // Each pass either confirms the session is healthy and sleeps a minute, or reloads
                // the configuration and tries one login; continue jumps to the while check, so
                // cancellation is tested on every pass.
                do
                {
                    // All three conditions must hold to count as healthy: connected, a current
                    // simulator, and last lag under the timeout; with the 60,000 ms timeout, a lag
                    // of 60,000 ms or more forces a relog.
                    if (Network.Connected && Network.CurrentSim is not null &&
                        Network.CurrentSim.Stats.LastLag < millisecondsTimeout)
                    {
                        // Even a connected session with low lag is relogged when the event queue
                        // does not come up within the timeout.
                        var connected = await Services.WaitForEventQueue(this, millisecondsTimeout, cancellationToken);
                        if (connected)
                        {
                            // A delay cancelled by the token throws OperationCanceledException,
                            // which the first catch handles quietly.
                            await Task.Delay(60000, cancellationToken);
                            continue;
                        }
                    }

                    _log.Info(new LogMessage(Strings.Relogging));

                    (bool wasLoaded, CorradeConfiguration.CorradeConfiguration loaded) =
                        await Serialization.CorradeConfiguration.Extensions.LoadConfigurationFile(
                            Files.CorradeConfigurationFile,
                            _log);
                    // The configuration file is reloaded before every relog so edited credentials
                    // or start locations apply without a restart; if loading fails the previous
                    // configuration stays in use. Only what changed is applied, so every component
                    // is told and an unchanged start location queue keeps its rotation.
                    if (wasLoaded) _configuration.Apply(loaded);

                    // An empty queue cannot log in; the loop waits relogDelay and tries again,
                    // picking up a queue filled by a later reload.
                    if (!_configuration.StartLocations.LocationQueue.TryDequeue(out var startLocation))
                    {
                        _log.Warn(new LogMessage(Strings.No_start_locations_queued_please_reconfigure));
                        await Task.Delay(Constants.Corrade.relogDelay, cancellationToken);
                        continue;
                    }

                    // The dequeued location goes straight to the back, so failures rotate through
                    // the list: with A, B, C queued, A is tried and the queue becomes B, C, A, so
                    // the next relog tries B.
                    _configuration.StartLocations.LocationQueue.Enqueue(startLocation);

                    // Bad entries still rotate because they were re-enqueued above, so one empty
                    // region name does not block the others.
                    if (string.IsNullOrEmpty(startLocation.Region))
                    {
                        _log.Warn(new LogMessage(Strings.Empty_region_name_as_start_location));
                        await Task.Delay(Constants.Corrade.relogDelay, cancellationToken);
                        continue;
                    }

                    // The ordinal comparison is case-sensitive, so only exactly "home" and "last"
                    // skip the position requirement; "Home" is treated as a region name and needs
                    // a position.
                    if (!string.Equals(startLocation.Region, "home",
                            StringComparison.Ordinal) &&
                        !string.Equals(startLocation.Region, "last",
                            StringComparison.Ordinal) &&
                        startLocation.Position is null)
                    {
                        _log.Warn(new LogMessage(Strings.No_position_for_start_location,
                            startLocation.Region));
                        await Task.Delay(Constants.Corrade.relogDelay, cancellationToken);
                        continue;
                    }

                    // "home" and "last" are passed through as they are, while any other region is
                    // turned into a start location string from its name and X, Y, Z.
                    var Location = string.Equals(startLocation.Region, "home",
                                       StringComparison.Ordinal)
                                   ||
                                   string.Equals(startLocation.Region, "last",
                                       StringComparison.Ordinal)
                        ? startLocation.Region
                        : NetworkManager.StartLocation(startLocation.Region, startLocation.Position.X,
                            startLocation.Position.Y,
                            startLocation.Position.Z);
                    // The login uses the credentials and login URI of the configuration just
                    // applied, so edited values take effect on this attempt.
                    var result = Network.Login(Network.DefaultLoginParams(_configuration.FirstName,
                        _configuration.LastName, _configuration.Password, "Corrade",
                        Constants.Corrade.CorradeVersion, _configuration.LoginURI, Location));
                    // Only a failed login waits relogDelay; after a successful one the loop goes
                    // straight back to the health check.
                    if (result is false)
                    {
                        _log.Warn(new LogMessage(Strings.Failed_to_login, startLocation.Region));
                        await Task.Delay(Constants.Corrade.relogDelay, cancellationToken);
                    }
                } while (!cancellationToken.IsCancellationRequested);
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is ObjectDisposedException)
            {
                // Cancelled externally; exit quietly.
            }
            catch (Exception ex)
            {
                // Any other exception is logged and ends the loop for good, so no further relogs
                // happen and Start returns.
                _log.Error(new LogMessage(Strings.Connection_monitoring_thread_failure,
                    ex.Message), ex);
            }
        }
    }

    /// <summary>
    /// Wraps an EstateTask with the region it came from and what kind of task it is.
    /// </summary>
    public class CorradeEstateTask : EstateTask
    {
        /// <summary>
        /// Copies the task fields from the pair's value and ignores the key, which is not stored.
        /// </summary>
        public CorradeEstateTask(
            KeyValuePair<UUID, EstateTask> top)
        {
            var estateTask = top.Value;
            MonoScore = estateTask.MonoScore;
            OwnerName = estateTask.OwnerName;
            Position = estateTask.Position;
            Score = estateTask.Score;
            TaskID = estateTask.TaskID;
            TaskLocalID = estateTask.TaskLocalID;
            TaskName = estateTask.TaskName;
        }

        /// <summary>
        /// Not set by the constructor; stays null until a caller assigns it.
        /// </summary>
        public string Region { get; set; }

        /// <summary>
        /// Not set by the constructor, so it starts as Avatar, the enum's first and zero-valued
        /// member.
        /// </summary>
        public TaskType Type { get; set; }

        public enum TaskType
        {
            Avatar,
            Object,
            local,
            remote
        }
    }
}
