/*
 * Debounces an action: each Schedule call cancels any pending delay and starts a new one, so only
 * the last call within the delay window runs. Dispose cancels whatever is pending. Exceptions
 * thrown during cancellation and by the action are swallowed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Corrade.Helpers.Tasks
{
    public class ScheduledContinuation : IDisposable
    {
        private CancellationTokenSource _cancellationTokenSource;
        private Task _task;

        public void Dispose()
        {
            try
            {
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                }
            }
            catch
            {
                // ignored
            }
        }

        public void Schedule(int delay, Action execute)
        {
            try
            {
                if (_task != null)
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                    _task = null;
                }
            }
            catch
            {
                // ignored
            }

            _cancellationTokenSource = new CancellationTokenSource();
            // The delay is in milliseconds. The same token is passed to ContinueWith, so
            // cancelling it skips the action entirely instead of running it after a cancelled
            // delay.
            _task = Task.Delay(delay, _cancellationTokenSource.Token).ContinueWith(task =>
            {
                try
                {
                    execute.Invoke();
                }
                catch
                {
                    // ignored
                }
            }, _cancellationTokenSource.Token);
        }
    }
}
