using System;
using System.Threading;
using System.Threading.Tasks;

namespace Corrade.Helpers.Events
{
    /// <summary>
    ///     Throttle the number of events in a given time span
    /// </summary>
    public class Throttle : IDisposable
    {
        private readonly double _events;
        private readonly double _seconds;
        private ManualResetEvent _ready = new ManualResetEvent(true);

        /// <summary>
        /// Permits at most one event per seconds/events interval, e.g. 10 events in 5 seconds
        /// allows one every 500 ms.
        /// </summary>
        public Throttle(int events, int seconds)
        {
            _events = events;
            _seconds = seconds;
        }

        public bool IsThrottled
        {
            get
            {
                //reset zero signal
                if (!_ready.WaitOne(0))
                    return true;

                // Cleared before the timer starts, so concurrent callers see the throttle as
                // engaged straight away.
                _ready.Reset();
                //calculate when to put the signal back to OK
                double interval = _seconds * 1000 / _events;
                //set awaiter to OK after the interval
                Task.Delay(TimeSpan.FromMilliseconds(interval))
                    .ContinueWith(task => _ready.Set());

                return false;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_ready != null)
            {
                _ready.Dispose();
                _ready = null;
            }
        }

        #endregion
    }
}
