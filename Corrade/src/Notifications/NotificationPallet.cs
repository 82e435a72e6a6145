namespace Corrade.Notifications
{
    /// <summary>
    /// Pairs a notification type with its payload, both as plain strings.
    /// </summary>
    public class NotificationPallet
    {
        /// <summary>
        ///   The notification type.
        /// </summary>
        public string Notification { get; set; }

        /// <summary>
        ///   The payload.
        /// </summary>
        public string Payload { get; set; }
    }
}
