/*
 * Supplies the file and directory locations the program reads and writes: configuration files and
 * their defaults, logging configuration, caches, saved state, chat logs, databases and XML
 * schemas. Each property is expression-bodied, so Path.Combine runs again on every read and joins
 * the segments with the platform's separator, for example Cache\Agents.xml on Windows and
 * Cache/Agents.xml elsewhere. All the paths are relative except CurrentWorkingDirectory and
 * StateDirectory, which are absolute paths built from the folder that holds the running
 * executable.
 */
using System.IO;

namespace Corrade.Constants
{
    /// <summary>
    /// Nothing here touches the disk. When Path.Combine gets a single segment it returns that
    /// segment unchanged, so the one-segment properties are bare file names relative to the current
    /// directory.
    /// </summary>
    public static class Files
    {
        /// <summary>
        ///     The Corrade configuration file.
        /// </summary>
        internal static string CorradeConfigurationFile => Path.Combine(new[] {"CorradeConfiguration.xml"});

        /// <summary>
        ///     The default Corrade configuration file.
        /// </summary>
        internal static string DefaultCorradeConfigurationFile
            => Path.Combine(new[] {"CorradeConfiguration.xml.default"});

        /// <summary>
        ///     Appender configuration file.
        /// </summary>
        internal const string Log4NetConfig = @"Log4Net.config";

        /// <summary>
        ///     Default appender configuration file.
        /// </summary>
        internal static string DefaultLog4NetConfigurationFile => Path.Combine(new[] {"Log4Net.config.default"});

        /// <summary>
        /// Agent and group cache files and the asset cache all sit under the same relative Cache
        /// folder. AssetCacheDirectory names a directory, not a file.
        /// </summary>
        internal static string CacheAgentFilePath => Path.Combine(new[] {"Cache", "Agents.xml"});
        internal static string CacheGroupFilePath => Path.Combine(new[] {"Cache", "Groups.xml"});
        internal static string AssetCacheDirectory => Path.Combine(new[] {"Cache", "Assets"});

        /// <summary>
        /// Notification state is saved under a relative State folder rather than under Cache.
        /// </summary>
        internal static string NotificationsStateFilePath =>
            Path.Combine(new[] {"State", "Notifications.xml"});

        internal static string CacheMuteFilePath => Path.Combine(new[] {"Cache", "Mutes.xml"});
        internal static string CacheRegionFilePath => Path.Combine(new[] {"Cache", "Regions.xml"});
        internal static string CacheCurrentGroupFilePath => Path.Combine(new[] {"Cache", "CurrentGroups.xml"});

        internal static string CacheGroupMembersFilePath =>
            Path.Combine(new[] {"Cache", "GroupMembers.xml"});

        /// <summary>
        /// These six chat log locations are directories, one per kind of chat, all nested under
        /// Logs/Chat.
        /// </summary>
        internal static string InstantMessageLogPath => Path.Combine(new[] {"Logs", "Chat", "IM"});
        internal static string GroupMessageLogPath => Path.Combine(new[] {"Logs", "Chat", "Group"});
        internal static string OwnersayLogPath => Path.Combine(new[] {"Logs", "Chat", "OwnerSay"});
        internal static string LocalMessageLogPath => Path.Combine(new[] {"Logs", "Chat", "Local"});
        internal static string ConferenceMessageLogPath => Path.Combine(new[] {"Logs", "Chat", "Conference"});
        internal static string RegionMessageLogPath => Path.Combine(new[] {"Logs", "Chat", "Region"});

        internal static string CacheMapFriendFilePath => Path.Combine(new[] {"Cache", "MapFriends.xml"});
        /// <summary>
        /// Despite its name, this returns only the Databases directory name; no file name is
        /// appended here.
        /// </summary>
        internal static string GroupDatabaseFilePath => Path.Combine(new[] {"Databases"});
        internal static string SoftBansStateFilePath => Path.Combine(new[] {"State", "SoftBans.xml"});

        /// <summary>
        ///     MQTT subscription file.
        /// </summary>
        internal static string MQTTSubscriptionsFile => Path.Combine(new[] { "MQTTSubscriptions.xml" });
        /// <summary>
        ///     MQTT subscriptions state file path.
        /// </summary>
        internal static string MQTTSubscriptionsFilePath => Path.Combine(new[] { "State", "MQTTSubscriptions.xml" });

        /// <summary>
        /// The inventory cache is the only cache file here stored as JSON; the others are XML.
        /// </summary>
        internal static string CacheInventoryFilePath => Path.Combine(new[] {"Cache", "InventoryCache.json"});

        /// <summary>
        ///     The mime.types file.
        /// </summary>
        internal static string MimeTypes => Path.Combine(new[] {"mime.types"});

        /// <summary>
        ///     The Corrade configuration file schema.
        /// </summary>
        internal static string CorradeConfigurationFileSchema =>
            Path.Combine(new[] {"CorradeConfiguration.xsd"});
        
        /// <summary>
        ///     The working directory for Corrade.
        /// </summary>
        internal static string CurrentWorkingDirectory => Path.GetDirectoryName(System.Diagnostics.Process
            .GetCurrentProcess()
            .MainModule.FileName);

        /// <summary>
        /// StateDirectory is absolute, but NotificationsStateFilePath, SoftBansStateFilePath and
        /// MQTTSubscriptionsFilePath are relative State paths. They name the same folder only when
        /// the current directory is the executable's folder.
        /// </summary>
        internal static string StateDirectory => Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process
            .GetCurrentProcess()
            .MainModule.FileName), "State");

        /// <summary>
        ///     Schemas for serialization.
        /// </summary>
        internal static string AgentsSchema => Path.Combine("Cache", "Agents.xsd");

        /// <summary>
        /// Each schema sits in the same relative Cache folder as the cache file it describes.
        /// </summary>
        internal static string CurrentGroupsSchema => Path.Combine("Cache", "CurrentGroups.xsd");
        internal static string GroupsSchema => Path.Combine("Cache", "Groups.xsd");
        internal static string GroupMembersSchema => Path.Combine("Cache", "GroupMembers.xsd");
        internal static string RegionsSchema => Path.Combine("Cache", "Regions.xsd");
        internal static string MutesSchema => Path.Combine("Cache", "Mutes.xsd");
        internal static string MapFriendsSchema => Path.Combine("Cache", "MapFriends.xsd");

        /// <summary>
        /// The extension is stored without a leading dot.
        /// </summary>
        internal const string SQLiteExtension = @"sqlite";
    }
}
