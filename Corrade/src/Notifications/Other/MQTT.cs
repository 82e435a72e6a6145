using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using Corrade.Tracking;

namespace Corrade.Notifications.Other
{
    /// <summary>
    /// Handles MQTT messages.
    /// </summary>
    public sealed class MQTT : Notification
    {
        /// <summary>
        /// Used to signal cancellation.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// The Corrade configuration.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// The Corrade instance.
        /// </summary>
        private Corrade _corrade;

        /// <summary>
        /// The Corrade log.
        /// </summary>
        private Log _log;

        /// <summary>
        /// The parameterless constructor leaves every field null. Dispose copes with this through
        /// its null check on the configuration.
        /// </summary>
        public MQTT()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="corrade">Corrade instance.</param>
        /// <param name="configuration">Corrade configuration.</param>
        /// <param name="log">Corrade log instance.</param>
        /// <param name="cancellationToken">Used to signal cancellation.</param>
        public MQTT(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade,
            configuration, log, cancellationToken)
        {
            // Set the Corrade instance.
            _corrade = corrade;

            // Set the Corrade configuration.
            _configuration = configuration;

            // Set the Corrade log.
            _log = log;

            // Set the cancellation token.
            _cancellationToken = cancellationToken;

            // Register with events required by the notification.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Unsubscribing removes the configuration's reference to this handler. Without it, the
        /// configuration would keep this instance reachable after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Deregister event handlers from events when disposing.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// The name of the notification.
        /// </summary>
        public override string Name => "MQTT";

        /// <summary>
        /// The notification handler.
        /// </summary>
        /// <param name="args">The arguments passed to the notification.</param>
        /// <returns></returns>
        protected override async Task ExecuteNotification(params object[] args)
        {
            // args[0] must be an MQTTMessage, or the cast throws InvalidCastException.
            MQTTMessage message = (MQTTMessage)args[0];
            // Raw messages are decoded as UTF-8 text, with invalid byte sequences becoming
            // replacement characters. Every other type is serialised and wrapped as CSV, then
            // converted to a string.
            string payload = message.Type switch
            {
                MQTTMessageType.RawMessage => System.Text.Encoding.UTF8.GetString(message.Payload),
                _ => (string)new CSV(ScriptSerializer.SerializeObject(message.Payload.ToArray()))
            };
            // Group, ID and topic are passed through unconverted. Only the payload is normalised
            // to text.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"group", message.Group},
                {"id", message.ID},
                {"topic", message.Topic},
                {"payload", payload}
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        /// <summary>
        /// Handle configuration changes.
        /// </summary>
        /// <param name="sender">The changed configuration.</param>
        /// <param name="e">Not used.</param>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Update configurations on configuration changes.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
