#region

using System.Collections.Generic;

#endregion

namespace Corrade.Servers.MQTT
{
    /// <summary>
    /// Settings for one MQTT client. Notifications starts null until assigned, and being a set, it
    /// keeps each notification name only once.
    /// </summary>
    public class MQTTClientBinding
    {
        /// <summary>
        /// A group the user must belong to.
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// Subscribe to this topic to get notifications.
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        /// The client ID for connections to the server.
        /// </summary>
        public string Client { get; set; }

        /// <summary>
        /// The notifications
        /// </summary>
        public HashSet<string> Notifications { get; set; }
    }
}
