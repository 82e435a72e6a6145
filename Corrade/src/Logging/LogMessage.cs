/*
 * Holds the arbitrary parts of one log line, which the Log extensions join with " : ".
 */
namespace Corrade.Logging
{
    public class LogMessage
    {
        public object[] Messages;

        public LogMessage(params object[] messages)
        {
            Messages = messages;
        }
    }
}
