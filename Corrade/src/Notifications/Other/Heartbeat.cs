using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;

namespace Corrade.Notifications.Other
{
    /// <summary>
    /// Handles heartbeat notifications.
    /// </summary>
    public sealed class Heartbeat : Notification
    {
        /// <summary>
        /// Used to signal cancellation.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// The Corrade instance.
        /// </summary>
        private readonly Corrade _corrade;

        /// <summary>
        /// The Corrade log.
        /// </summary>
        private readonly Log _log;

        /// <summary>
        /// The Corrade configuration.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// Local cancellation token source used to cancel the heartbeat update task.
        /// </summary>
        private CancellationTokenSource _localCancellationTokenSource;

        /// <summary>
        /// The heartbeat update task.
        /// </summary>
        private Task _updateTask;

        /// <summary>
        /// The parameterless constructor starts no update task and creates no token source. Dispose
        /// checks both for null.
        /// </summary>
        public Heartbeat()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="corrade">Corrade instance.</param>
        /// <param name="configuration">Corrade configuration.</param>
        /// <param name="log">Corrade log instance.</param>
        /// <param name="cancellationToken">Used to signal cancellation.</param>
        public Heartbeat(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) :
            base(corrade, configuration, log, cancellationToken)
        {
            // Set the Corrade instance.
            _corrade = corrade;

            // Set the Corrade configuration.
            _configuration = configuration;

            // Set the Corrade log.
            _log = log;

            // Set the cancellation token.
            _cancellationToken = cancellationToken;

            // Initialize local cancellation token source.
            _localCancellationTokenSource = new CancellationTokenSource();

            // Register with configuration changed events to change the notification settings at runtime.
            _configuration.PropertyChanged += Configuration_PropertyChanged;

            // Start a notification update task on set.
            _updateTask = Update([_cancellationToken, _localCancellationTokenSource.Token
                ]);
        }

        /// <summary>
        /// Order matters. Unsubscribe, cancel the loop, then wait for it to end before disposing
        /// the task. Task.Dispose throws InvalidOperationException on a task that has not
        /// completed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Deregister event handlers from events when disposing.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            // Cancelling wakes the pending Task.Delay in Update, so the Wait below returns after
            // the current iteration rather than running on.
            _localCancellationTokenSource?.Cancel();
            if (_updateTask != null)
            {
                // Update catches every exception itself, so the task always completes without a
                // fault and Wait does not rethrow. Dispose blocks with no timeout until it ends.
                _updateTask.Wait(CancellationToken.None);
                _updateTask.Dispose();
                _updateTask = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The name of the notification.
        /// </summary>
        public override string Name => "heartbeat";

        /// <summary>
        /// The notification handler.
        /// </summary>
        /// <param name="args">The arguments passed to the notification.</param>
        /// <returns></returns>
        protected override Task ExecuteNotification(params object[] args)
        {
            // Heartbeats come from the timed loop in Update, not from incoming events, so calls
            // here do nothing.
            return Task.CompletedTask;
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

        /// <summary>
        /// Heartbeat update task.
        /// </summary>
        private async Task Update(CancellationToken[] cancellationTokens)
        {
            try
            {
                // Linking lets either the shared token or the local one stop the loop. The linked
                // source is disposed when the loop exits by any path.
                using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens))
                {
                    CancellationToken updateToken = linkedCts.Token;
                    do
                    {
                        // Waiting comes first, so the first beat goes out about one second after
                        // construction. The period is one second plus the time spent sending.
                        await Task.Delay(TimeSpan.FromSeconds(1), updateToken);
                        // continue in a do-while jumps to the loop condition. A disabled
                        // notification or missing heartbeat still rechecks cancellation and waits
                        // again.
                        if (!Enabled)
                            continue;
                        // Read once into a local so the null check and the serialisation see the
                        // same object.
                        var heartbeat = _corrade.Heartbeat;
                        if (heartbeat == null)
                            continue;
                        // Only the named properties are serialised, in this order, into one CSV
                        // value under "data".
                        var data = new Dictionary<string, object>
                        {
                            {"type", Name},
                            {"notification", Name},
                            {
                                "data",
                                new CSV(ScriptSerializer.ObjectToCSV(heartbeat, new[]
                                {
                                    nameof(heartbeat.StartTime),
                                    nameof(heartbeat.AverageCPUUsage),
                                    nameof(heartbeat.AverageRAMUsage),
                                    nameof(heartbeat.AverageThreadsUsage), nameof(heartbeat.Uptime),
                                    nameof(heartbeat.Version), nameof(heartbeat.ExecutingCommands),
                                    nameof(heartbeat.ManifestingRLVBehaviours),
                                    nameof(heartbeat.ProcessedCommands),
                                    nameof(heartbeat.ProcessedRLVBehaviours),
                                    nameof(heartbeat.ConnectedSimulators)
                                }))
                            }
                        };
                        NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
                    } while (!updateToken.IsCancellationRequested);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                // Ignore exception as it will terminate the updater.
            }
            catch (Exception ex)
            {
                // Any other failure ends the loop for good. It is logged, and the loop is not
                // restarted.
                _log.Error(new LogMessage(new object[] { Strings.Heartbeat_beat_thread_failure, ex.Message }), ex);
            }
        }
    }
}
