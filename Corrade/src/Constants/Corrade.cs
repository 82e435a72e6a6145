using System.Net.Http.Headers;
using System.Reflection;
using System.Text.RegularExpressions;
using Corrade.Properties;

namespace Corrade.Constants
{
    public static class Corrade
    {
        public const string copyright = @"(c) Copyright 2018 Sample Crafts";
        public const string wizardryAndSteamworks = @"Sample Crafts";
        /// <summary>
        /// Day comes before month in this format, so these timestamps do not sort as text.
        /// </summary>
        public const string dateTimeStamp = @"dd-MM-yyyy HH:mm:ss";

        // Feedback.
        public const string feedbackServer = @"feedback.corrade.example";
        public const string feedbackPort = @"7284";
        public const string feedbackAppenderName = @"Feedback";
        public const string feedbackConverterName = @"feedback";

        // Paths.
        public const char pathSeparator = '/';
        public const char pathSeparatorEscape = '\\';

        // Service name.
        public const string serviceName = @"Corrade";
        public const string clientChannel = @"Corrade";
        public static readonly string ServiceDescription = Properties.Strings.The_libOpenMetaverse_Scripted_Agent;
        /// <summary>
        /// This pattern is unanchored, so it matches any 40 hex digits inside a longer string.
        /// </summary>
        public static readonly Regex Sha1Regex = new Regex("[a-fA-F0-9]{40}", RegexOptions.Compiled);
        public static readonly ProductInfoHeaderValue CorradeUserAgent =
            new ProductInfoHeaderValue(serviceName,
                Assembly.GetEntryAssembly().GetName().Version.ToString());
        public static readonly string CorradeVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
        /// <summary>
        /// Decodes the build date from the version: Build counts days since 1 January 2000, and
        /// Revision counts two-second units. Build 6000 with Revision 21600 gives 6000 days and 12
        /// hours after that date.
        /// </summary>
        public static readonly string CorradeCompileDate =
            new System.DateTime(2000, 1, 1).Add(new System.TimeSpan(
                    Assembly.GetEntryAssembly().GetName().Version.Build * System.TimeSpan.TicksPerDay +
                    Assembly.GetEntryAssembly().GetName().Version.Revision * 2 *
                    System.TimeSpan.TicksPerSecond))
                .ToLongDateString();

        /// <summary>
        ///     Content types used by Corrade.
        /// </summary>
        public struct ContentType
        {
            public const string textPlain = @"text/plain";
            public const string wwwFormUrlencoded = @"application/x-www-form-urlencoded";
            public const string jsonString = @"application/json";
            public const string XML = @"text/xml";
        }

        /// <summary>
        ///     Windows Service Timeout is 30 seconds or 30000 milliseconds.
        /// </summary>
        public const int windowsServiceTimeout = 30000;

        /// <summary>
        ///     REST/TCP services timeout.
        /// </summary>
        public const int servicesTimeout = 60000;

        /// <summary>
        ///     Group membership update information interval - 1 minute or 60000 milliseconds.
        /// </summary>
        public const int groupMembersUpdateInterval = 60000;

        /// <summary>
        ///     Friendship update interval - 1 minute or 60000 milliseconds.
        /// </summary>
        public const int mapFriendsUpdateInterval = 60000;

        /// <summary>
        ///     Relog delay interval - 1 minute (60000 milliseconds).
        /// </summary>
        public const int relogDelay = 60000;

        /// <summary>
        ///     Location update interval - 1 second or 1000 milliseconds.
        /// </summary>
        public const int locationCheckInterval = 1000;

        /// <summary>
        ///     Agent state update interval - 1 second, 1000 milliseconds.
        /// </summary>
        public const int agentStateCheckInterval = 1000;

        /// <summary>
        ///     Wind update interval - 1 second or 1000 milliseconds.
        /// </summary>
        public const int windCheckInterval = 1000;

        /// <summary>
        ///     Top colliders update interval - 1 second or 1000 milliseconds.
        /// </summary>
        public const int topCollidersUpdateInterval = 1000;

        /// <summary>
        ///     Top scripts update interval - 1 second or 1000 milliseconds.
        /// </summary>
        public const int topScriptsUpdateInterval = 1000;

        /// <summary>
        ///     Statistics update interval - 1 second or 1000 milliseconds.
        /// </summary>
        public const int statisticsUpdateInterval = 1000;

        /// <summary>
        ///     Group soft-ban expiration update interval - 1 minute or 60000 milliseconds.
        /// </summary>
        public const int groupSoftBanExpireInterval = 60000;

        /// <summary>
        ///     Group soft-ban ejection update interval - 1 minute or 60000 milliseconds.
        /// </summary>
        public const int groupSoftBanEjectInterval = 60000;

        /// <summary>
        ///     MQTT subscription reconnect interval - 1 minute or 60000 milliseconds.
        /// </summary>
        public const int mqttSubscriptionReconnectInterval = 60000;
        /// <summary>
        /// MQTT subscription connection interval.
        /// </summary>
        public const int mqttSubscriptionConnectInterval = 60000;
        /// <summary>
        ///     The nucleus home path.
        /// </summary>
        public const string nucleusHomePath = @"Nucleus";

        /// <summary>
        ///     The nucleus default document.
        /// </summary>
        public const string nucleusDefaultDocument = @"index.html";

        /// <summary>
        ///     The blacklist.
        /// </summary>
        public const string blacklist = @"Corrade.Blacklist.txt";

        /// <summary>
        ///     History size for RLV and Experience notifications.
        /// </summary>
        public const int notificationHistoryCount = 100;

        /// <summary>
        ///     Sliding appender number of event lines.
        /// </summary>
        public const int corradeSlidingAppenderEventLines = 100;

        /// <summary>
        ///     Appender name.
        /// </summary>
        public const string corradeSlidingAppenderName = @"CorradeSlidingAppender";

        /// <summary>
        ///     Sliding appender number of event lines.
        /// </summary>
        public const int openmetaverseSlidingAppenderEventLines = 100;

        /// <summary>
        ///     Appender name.
        /// </summary>
        public const string openmetaverseSlidingAppenderName = @"OpenMetaverseSlidingAppender";

        /// <summary>
        ///     The sliding appender conversion pattern.
        /// </summary>
        public static readonly string CorradeSlidingAppenderConversionPattern = @"%date %level %logger{1} - %message%newline";

        /// <summary>
        ///     The name of the Nucleus configuration file.
        /// </summary>
        public const string nucleusConfiguration = @"NucleusConfiguration.xml";

        /// <summary>
        ///     The name of the default embedded configuration resource for LOG4NET.
        /// </summary>
        public const string defaultLog4NETConfigResource = @"Corrade.Log4Net.config.default";

        /// <summary>
        ///     Name of the Corrade LOG4NET logger.
        /// </summary>
        public const string corradeLogger = @"Corrade";

        /// <summary>
        ///     Name of the OpenMetaverse LOG4NET logger.
        /// </summary>
        public const string openmetaverseLogger = @"OpenMetaverse";
    }
}
