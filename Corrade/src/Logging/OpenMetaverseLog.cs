/*
 * A Log subclass whose single-object extension methods pass the message straight to the wrapped
 * ILog. They add none of the level prefix, caller details or OnLogMessage event that LogExtensions
 * adds.
 */
using log4net;

namespace Corrade.Logging
{
    public class OpenMetaverseLog : Log
    {
        public OpenMetaverseLog(ILog log) : base(log)
        {
        }
    }

    public static class OpenMetaverseLogExtensions
    {
        public static void Info(this OpenMetaverseLog log, object message)
        {
            log.ILog.Info(message);
        }

        public static void Warn(this OpenMetaverseLog log, object message)
        {
            log.ILog.Info(message);
        }

        public static void Debug(this OpenMetaverseLog log, object message)
        {
            log.ILog.Info(message);
        }

        public static void Error(this OpenMetaverseLog log, object message)
        {
            log.ILog.Info(message);
        }
    }
}
