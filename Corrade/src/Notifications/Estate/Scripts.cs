/*
 * Periodically reports the current region's top scripts. The constructor starts Update as a
 * background loop that waits the configured interval, asks the grid for the top scripts, tags each
 * entry as an avatar or an object, flattens the rows into one list of strings and raises
 * NotificationData. The loop ends when either the passed token or the instance's own token source
 * is cancelled, and Dispose cancels the latter and blocks until the loop has finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using Strings = Corrade.Properties.Strings;
using Utils = OpenMetaverse.Types.Utils;

namespace Corrade.Notifications.Estate
{
    public sealed class Scripts : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Owned by this instance so Dispose can stop the loop without cancelling the token shared
        /// with others.
        /// </summary>
        private CancellationTokenSource _localCancellationTokenSource;
        private Task _updateTask;

        public Scripts()
        {
        }

        public Scripts(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _localCancellationTokenSource = new CancellationTokenSource();
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            // Started last so every field the loop reads is already assigned; it runs
            // synchronously until its first await at the delay.
            _updateTask = Update(_cancellationToken, _localCancellationTokenSource.Token);
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            _localCancellationTokenSource?.Cancel();
            if (_updateTask != null)
            {
                // Update catches every exception, so this wait returns without throwing once the
                // loop sees the cancellation.
                _updateTask.Wait(CancellationToken.None);
                _updateTask.Dispose();
                _updateTask = null;
            }

            base.Dispose(disposing);
        }

        public override string Name => "scripts";

        /// <summary>
        /// Returns a completed task without raising anything; this notification's data comes only
        /// from Update.
        /// </summary>
        protected override Task ExecuteNotification(params object[] args)
        {
            return Task.CompletedTask;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration =
                (CorradeConfiguration.CorradeConfiguration) sender;
        }

        private async Task Update(params CancellationToken[] cancellationTokens)
        {
            try
            {
                // Linking makes the loop stop when either token is cancelled.
                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens);
                var cancellationToken = cancellationTokenSource.Token;
                do
                {
                    // The interval is read from the configuration on every pass, so a changed
                    // setting applies from the next wait; cancellation during the delay throws
                    // OperationCanceledException, which is caught below.
                    await Task.Delay(_configuration.NotificationSettings.Scripts.Update, cancellationToken);
                    // In a do-while, continue jumps to the cancellation check, so a disabled or
                    // disconnected state just waits another interval.
                    if (!Enabled) continue;
                    if (_corrade.Network is not { Connected: true } || _corrade.Network.CurrentSim is null)
                    {
                        continue;
                    }

                    // Get top scripts.
                    (bool succeeded, IDictionary<UUID, EstateTask> scripts) = await Grid.Services.GetTopScripts(_corrade, Constants.Corrade.servicesTimeout, cancellationToken);
                    // A failed query skips this pass, so listeners get no notification rather than
                    // an empty list.
                    if (!succeeded)
                        continue;
                    var data = new ConcurrentDictionary<UUID, CorradeEstateTask>();
                    foreach (KeyValuePair<UUID, EstateTask> task in scripts)
                    {
                        // A key also present in the current simulator's avatar positions is tagged
                        // Avatar; any other key is tagged Object.
                        var type = _corrade.Network.CurrentSim.AvatarPositions.ContainsKey(task.Key)
                            ? CorradeEstateTask.TaskType.Avatar
                            : CorradeEstateTask.TaskType.Object;

                        data.TryAdd(task.Key,
                            new CorradeEstateTask(task)
                            {
                                Region = _corrade.Network.CurrentSim.Name,
                                Type = type
                            });
                    }

                    // Each task becomes seven strings in a fixed column order, and SelectMany
                    // joins them into one flat, lazily evaluated sequence; with two tasks it holds
                    // 14 values, the second row at indices 7 to 13. The score uses the en-US
                    // culture so its decimal separator does not vary with the host locale.
                    var notificationData = new Dictionary<string, object>
                    {
                        {"type", Name},
                        {"notification", Name},
                        {"region", _corrade.Network.CurrentSim.Name},
                        // Split tasks into rows and columns.
                        {
                            "scripts",
                            data.Select(task => new string[]
                                {
                                    task.Value.Score.ToString(Utils.EnUsCulture),
                                    task.Value.TaskName,
                                    task.Key.ToString(),
                                    task.Value.OwnerName,
                                    task.Value.Position.ToString(),
                                    task.Value.Region,
                                    task.Value.Type.ToString()
                                }
                            ).SelectMany(task => task)
                        }
                    };
                    // Raised only when a handler is attached.
                    NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
                } while (!cancellationToken.IsCancellationRequested);
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged and ends the loop; nothing in this class starts it
                // again.
                _log.Error(
                    new LogMessage(Strings.Top_scripts_update_thread_failure,
                        ex.Message), ex);
            }
        }
    }
}
