/*
 * Keeps only the most recent log events in memory: after each append, the oldest event is removed
 * if the list exceeds the configured count. With a limit of 100, the 101st append drops the first
 * event.
 */
using System;
using log4net.Appender;
using log4net.Core;

namespace Corrade.Logging.log4net
{
    public class SlidingMemoryAppender : MemoryAppender
    {
        private readonly int _slidingAppenderEventLines;

        public SlidingMemoryAppender(int slidingAppenderEventLines)
        {
            _slidingAppenderEventLines = slidingAppenderEventLines;
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            base.Append(loggingEvent);
            if (m_eventsList.Count <= _slidingAppenderEventLines) return;
            m_eventsList[0] = null;
            m_eventsList.RemoveAt(0);
        }
    }
}
