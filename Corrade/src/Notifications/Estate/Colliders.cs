/*
 * Polls for the current region's top colliders on a timer and raises one notification per poll,
 * carrying a flat list of collider fields. The constructor starts the Update loop at once. Dispose
 * stops the loop by cancelling a private token that is linked with the caller's token, then waits
 * for the loop to end. Each pass waits the configured interval and skips its work while disabled
 * or disconnected. Otherwise it fetches the list from Services.GetTopColliders and tags each entry
 * as local or remote. ExecuteNotification does nothing, so data leaves this class only through the
 * loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Notifications.Estate
{
    public sealed class Colliders : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private CancellationTokenSource _localCancellationTokenSource;
        private Task _updateTask;

        public Colliders()
        {
            /* Do nothing here. */
        }

        public Colliders(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _localCancellationTokenSource = new CancellationTokenSource();

            _configuration.PropertyChanged += Configuration_PropertyChanged;
            // The loop starts here and runs until a token is cancelled; the task is kept so
            // Dispose can wait on it.
            _updateTask = Update(_cancellationToken, _localCancellationTokenSource.Token);
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            // Cancel must come before Wait, because the loop ends only on cancellation and waiting
            // first would block for good. Update swallows the resulting
            // OperationCanceledException, so Wait returns without throwing in that case.
            _localCancellationTokenSource?.Cancel();
            _updateTask?.Wait(CancellationToken.None);
            _updateTask?.Dispose();
            _updateTask = null;

            base.Dispose(disposing);
        }

        public override string Name => "colliders";

        protected override Task ExecuteNotification(params object[] args)
        {
            return Task.CompletedTask;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Swaps in the sender, so the next pass of Update reads the new interval.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private async Task Update(params CancellationToken[] cancellationTokens)
        {
            try
            {
                // Because the two tokens are linked, cancelling either the host token or the local
                // one ends both the delay and the service request.
                using var cancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens);
                var cancellationToken = cancellationTokenSource.Token;
                do
                {
                    /*
                     * Update periodically.
                     */
                    await Task.Delay(_configuration.NotificationSettings.Colliders.Update, cancellationToken);

                    // In a do-while loop, continue jumps to the condition. A skipped pass
                    // therefore still exits once cancellation is requested, and otherwise waits
                    // another interval.
                    if (!Enabled)
                        continue;

                    // Check if the simulator and network is up.
                    if (_corrade.Network is not
                        {Connected: true} || _corrade.Network.CurrentSim is null)
                        continue;

                    var (success, topColliders) = await Services.GetTopColliders(_corrade,
                        Constants.Corrade.servicesTimeout, cancellationToken);
                    // A failed or timed-out lookup raises nothing; the next try comes one interval
                    // later.
                    if (!success)
                        continue;

                    var connectedColliders = new ConcurrentDictionary<UUID, CorradeEstateTask>();
                    foreach (var estateTask in topColliders)
                    {
                        // A collider whose key is among the current simulator's avatar positions
                        // is marked local; every other collider is remote.
                        var type = CorradeEstateTask.TaskType.remote;
                        if (_corrade.Network.CurrentSim.AvatarPositions.ContainsKey(estateTask.Key))
                            type = CorradeEstateTask.TaskType.local;
                        // TryAdd keeps the first entry for a key and drops later duplicates. The
                        // dictionary's enumeration order need not match the order of topColliders.
                        connectedColliders.TryAdd(estateTask.Key, new CorradeEstateTask(estateTask)
                        {
                            Region = _corrade.Network.CurrentSim.Name,
                            Type = type
                        });
                    }

                    var data = new Dictionary<string, object>
                    {
                        {"type", Name},
                        {"notification", Name},
                        {"region", _corrade.Network.CurrentSim.Name},
                        {
                            "colliders", connectedColliders.Select(elements =>
                            {
                                // Each collider yields seven strings in fixed order: score, task
                                // name, key, owner name, position, region and type. SelectMany
                                // flattens these, so two colliders give fourteen values and
                                // readers must step through them in sevens. Utils.EnUsCulture
                                // keeps the score text independent of the machine locale.
                                return new[]
                                {
                                    elements.Value.Score.ToString(Utils.EnUsCulture), elements.Value.TaskName,
                                    elements.Key.ToString(), elements.Value.OwnerName,
                                    elements.Value.Position.ToString(), elements.Value.Region,
                                    elements.Value.Type.ToString()
                                };
                            }).SelectMany(task => task)
                        }
                    };
                    NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
                } while (!cancellationToken.IsCancellationRequested);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged and ends the loop for good; nothing here restarts
                // it.
                _log.Error(
                    new LogMessage(Properties.Strings.Top_colliders_update_thread_failure,
                        ex.Message), ex);
            }
        }
    }
}
