/*
 * Pushes the current simulator's performance statistics as a notification on a timer rather than
 * in response to events. The constructor starts a background Update loop at once, linked to both
 * the caller's token and a private token source. Each pass waits the configured interval; then, if
 * the notification is enabled and the client is connected to a simulator, it serializes a fixed
 * list of statistic fields to CSV and raises NotificationData. Dispose cancels the private source
 * and waits for the loop to finish, and ExecuteNotification does nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Notifications.Simulator
{
    public sealed class Statistics : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;

        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Private source that lets Dispose stop the loop without cancelling the caller's token.
        /// </summary>
        private CancellationTokenSource _localCancellationTokenSource;
        private Task _updateTask;

        public Statistics()
        {
        }

        public Statistics(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) :
            base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _localCancellationTokenSource = new CancellationTokenSource();
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            // Update runs from construction onward and stops only on cancellation of either token
            // or on an unexpected exception.
            _updateTask = Update(new[] { _cancellationToken, _localCancellationTokenSource.Token });
        }

        public override string Name => "statistics";

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            // Cancelling first makes the pending delay throw, so the wait below returns promptly
            // instead of blocking for up to a full interval.
            _localCancellationTokenSource?.Cancel();
            _updateTask?.Wait(CancellationToken.None);
            _updateTask?.Dispose();
            _updateTask = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Statistics are driven by the timer in Update, so direct calls produce nothing.
        /// </summary>
        protected override Task ExecuteNotification(params object[] args)
        {
            return Task.CompletedTask;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private async Task Update(CancellationToken[] cancellationTokens)
        {
            try
            {
                using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens))
                {
                    var cancellationToken = cancellationTokenSource.Token;
                    do
                    {
                        // The interval is read from the configuration on every pass, so a replaced
                        // configuration takes effect from the next wait without restarting the
                        // loop.
                        await Task.Delay(_configuration.NotificationSettings.Statistics.Update, cancellationToken);
                        // A tick is skipped while the notification is disabled, the client is
                        // disconnected or there is no current simulator, but the loop keeps
                        // running.
                        if (Enabled && _corrade.Network is { Connected: true } && _corrade.Network.CurrentSim != null)
                        {
                            var data = new Dictionary<string, object>
                            {
                                { "type", Name },
                                { "notification", Name },
                                { "region", _corrade.Network.CurrentSim.Name },
                                { "statistics", ScriptSerializer.ObjectToCSV(_corrade.Network.CurrentSim.Stats, new[] { "ActiveScripts", "Agents", "AgentTime", "AgentUpdates", "ChildAgents", "ConnectTime", "Dilation", "FPS", "FrameTime", "ImageTime", "IncomingBPS", "INPPS", "LastLag", "LastPingID", "LastPingSent", "LSLIPS", "MissedPings", "NetTime", "Objects", "OtherTime", "OutgoingBPS", "OUTPPS", "PendingDownloads", "PendingLocalUploads", "PendingUploads", "PhysicsFPS", "PhysicsTime", "ReceivedPongs", "ReceivedResends", "RecvBytes", "RecvPackets", "ResentPackets", "ResidentSize", "ScriptedObjects", "ScriptTime", "SentBytes", "SentPackets", "SentPings", "UnackedBytes", "VirtualSize" }) }
                            };
                            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
                        }
                    } while (!cancellationToken.IsCancellationRequested);
                }
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged and ends the loop for good.
                _log.Error(new LogMessage(Strings.Statistics_update_thread_failure, ex.Message), ex);
            }
        }
    }
}
