namespace Corrade.Tracking
{
    /// <summary>
    /// How an MQTT subscription hands on its messages: as text, or as the raw payload.
    /// </summary>
    public enum MQTTMessageType
    {
        Text,
        RawMessage
    }
}
