/*
 * Polls the current region's wind speeds on a timer and raises a notification only when they
 * change. The constructor starts Update as a background loop whose cancellation is linked to the
 * caller's token and to a private source; Dispose cancels that source and blocks until the loop
 * has ended. Each pass waits the configured interval, skips when disabled or offline, and hashes
 * the joined wind vectors with SHA1. It compares the hex digest with the previous one and sends
 * only on a difference. ExecuteNotification does nothing; all output comes from the loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;

namespace Corrade.Notifications.Simulator
{
    public sealed class Wind : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private string _lastWindHash;
        /// <summary>
        /// Cancelled by Dispose; it is linked with the outer token, so either one ends the loop.
        /// </summary>
        private CancellationTokenSource _localCancellationTokenSource;
        private Task _updateTask;

        public Wind()
        {
        }

        public Wind(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _localCancellationTokenSource = new CancellationTokenSource();
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            // The task is kept so Dispose can wait for it. The loop starts running as soon as the
            // instance is constructed.
            _updateTask = Update([_cancellationToken, _localCancellationTokenSource.Token]);
        }

        public override string Name => nameof(Wind).ToLowerInvariant();

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            _localCancellationTokenSource?.Cancel();
            if (_updateTask != null)
            {
                // Blocks without a timeout until Update returns. Update catches every exception,
                // so the wait ends normally instead of throwing.
                _updateTask.Wait(CancellationToken.None);
                _updateTask.Dispose();
                _updateTask = null;
            }

            base.Dispose(disposing);
        }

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
                using var cancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens);
                var cancellationToken = cancellationTokenSource.Token;
                while (!cancellationToken.IsCancellationRequested)
                {
                    // The interval is read from _configuration on every pass, so a swapped
                    // configuration applies from the next wait. Because the delay comes first,
                    // nothing is sent before one full interval has passed.
                    await Task.Delay(_configuration.NotificationSettings.Wind.Update, cancellationToken);
                    if (!Enabled || _corrade.Network == null || !_corrade.Network.Connected ||
                        _corrade.Network.CurrentSim == null)
                        continue;
                    var windSpeeds = _corrade.Network.CurrentSim.WindSpeeds;
                    // Check if the sim is sending wind speed data.
                    if (windSpeeds == null)
                    {
                        // Logged again on every pass for as long as the region supplies no wind
                        // data.
                        _log.Error(new LogMessage(Strings.Wind_notification_enabled_but_wind_tracking_not_enabled_for_client));
                        continue;
                    }
                    // The vectors are joined with no separator before hashing; for example, two
                    // vectors with texts A and B are hashed as the single string AB.
                    var winds = windSpeeds.Select(static vector => vector.ToString()).ToArray();
                    // Check if the wind has changed.
                    var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(string.Join("", winds)));
                    await using (memoryStream)
                    {
                        using var sha1 = SHA1.Create();
                        var windHash = HexStringFromBytes(sha1.ComputeHash(memoryStream));
                        // On the first pass _lastWindHash is null, so Equals is false and the
                        // first reading that reaches this point is sent.
                        if (windHash.Equals(_lastWindHash))
                            continue;
                        _lastWindHash = windHash;
                    }
                    var notificationData = new Dictionary<string, object>
                    {
                        {"type", Name},
                        {"notification", Name},
                        {"region", _corrade.Network.CurrentSim.Name},
                        {"wind", winds}
                    };
                    // Send the notification.
                    NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is ObjectDisposedException)
            {
                // Application is being stopped
            }
            catch (Exception ex)
            {
                // Any other failure is logged and ends the loop; nothing in this class starts it
                // again.
                _log.Error(new LogMessage(Strings.Wind_update_thread_failure, ex.Message), ex);
            }
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, for example 0x0A as "0a", so a 20-byte
        /// SHA1 digest yields 40 characters.
        /// </summary>
        private static string HexStringFromBytes(byte[] bytes)
        {
            var stringBuilder = new StringBuilder();
            foreach (var b in bytes)
            {
                var hex = b.ToString("x2");
                stringBuilder.Append(hex);
            }

            return stringBuilder.ToString();
        }
    }
}
