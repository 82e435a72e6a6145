/*
 * Finds every Notification subclass in the running assembly by reflection, creates one instance of
 * each through its four-argument constructor and keeps the instances keyed by Name. Execute runs a
 * notification by name, but only while no shutdown is under way and only if the notification
 * reports Enabled. A running notification raises NotificationData. OnNotificationData then stamps
 * the data with a time, serialises it once and sends it concurrently to HTTP bindings, MQTT
 * subscriptions and the TCP, UDP, MQTT and WebSockets servers. Both the notification run and its
 * delivery are registered in ExecutingNotifications so they can be awaited, and Dispose detaches
 * and disposes every instance.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Helpers.Globalization;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using Corrade.Tracking;
using MQTTnet.Protocol;

namespace Corrade.Notifications
{
    public class NotificationAssemblies : IEnumerable<Notification>, IEnumerator<Notification>, IDisposable
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Keyed by each notification's Name; a later type that reports a Name already present is
        /// rejected at load time.
        /// </summary>
        private readonly ConcurrentDictionary<string, Notification> _notifications = new();

        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Counts successful registrations only; updated through Interlocked and reset to zero at
        /// the start of each load.
        /// </summary>
        private int _count;
        /// <summary>
        /// Set once by Dispose; Execute reads it to refuse new work.
        /// </summary>
        private bool _disposing;
        public int Count => _count;

        /// <summary>
        /// Holds the tasks of running notifications and of their deliveries so that they can be
        /// awaited together.
        /// </summary>
        public AwaitableTaskCollection ExecutingNotifications { get; set; }

        /// <summary>
        /// Made on first use and shared by MoveNext and Current; Reset discards it.
        /// </summary>
        private IEnumerator<Notification> Enumerator => _enumerator ?? (_enumerator = _notifications.Values.GetEnumerator());

        private IEnumerator<Notification> _enumerator;

        public NotificationAssemblies()
        {
            ExecutingNotifications = new AwaitableTaskCollection();
        }

        public NotificationAssemblies(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : this()
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            LoadAssemblies();
        }

        public void Dispose()
        {
            if (_disposing)
            {
                return;
            }

            _disposing = true;
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
            UnloadAssemblies();
        }

        /// <summary>
        /// Each call returns a new enumerator over the current values, separate from the shared one
        /// used by MoveNext and Current.
        /// </summary>
        public IEnumerator<Notification> GetEnumerator()
        {
            return _notifications.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Reads the shared enumerator, so Current reflects whatever the last MoveNext call on this
        /// object advanced to.
        /// </summary>
        public Notification Current => Enumerator.Current;
        object IEnumerator.Current => Enumerator.Current;

        public bool MoveNext()
        {
            return Enumerator.MoveNext();
        }

        public void Reset()
        {
            // The next MoveNext or Current builds a new enumerator, so iteration restarts from the
            // first value.
            _enumerator = null;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Runs synchronously up to the final await and then returns control to the raising
        /// notification, while delivery continues in the background.
        /// </summary>
        private async void OnNotificationData(object sender, NotificationDataEventArgs e)
        {
            // Check if data has been set.
            if (e.Data is null)
            {
                return;
            }

            // Log if we got an unknown notification.
            if (!e.Data.TryGetValue("notification", out var type) ||
                type is not string notificationType)
            {
                // Covers both a missing key and a value that is not a string; the logged value is
                // whatever was found, possibly null.
                _log.Warn(new LogMessage(Strings.Unknown_notification, type));
                return;
            }

            // Check if we have specified a group and there is not one by that name fetched.
            CorradeConfiguration.Group cfgGroup = null;
            // Applies only to group notifications that name a group: an unknown group name stops
            // delivery. A group notification without a group key continues with cfgGroup null,
            // which turns off the group filters in the HTTP and MQTT subscription paths.
            if (string.Equals(notificationType, "group") &&
                e.Data.TryGetValue("group", out var group) && !_configuration.Groups.TryGet(
                    (string)group, out cfgGroup))
            {
                _log.Warn(new LogMessage(Strings.Could_not_retrieve_group, type));
                return;
            }

            // Add time to data.
            e.Data.Add("time", DateTime.Now.ToUTC().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ"));

            // Serialize the data
            using var scriptOutput = new ScriptOutput(_configuration);
            // Serialised once from the data, timestamp included, so every channel receives the
            // same payload string; the time has six fractional second digits and a trailing Z.
            var payload = scriptOutput.Process(e.Data);

            // Send the notification to all known bindings, tracked so that shutdown waits for the
            // delivery as well.
            var delivery = Task.WhenAll(
                BroadcastHTTPBindings(notificationType, payload, cfgGroup),
                BroadcastMQTTSubscriptions(notificationType, payload, cfgGroup),
                BroadcastTCPServer(notificationType, payload, cfgGroup),
                BroadcastUDPServer(notificationType, payload, cfgGroup),
                BroadcastMQTTServer(notificationType, payload, cfgGroup),
                BroadcastWebSocketsServer(notificationType, payload, cfgGroup)
            );
            // Registered before awaiting so shutdown can wait on deliveries already under way; the
            // task completes only after all six channels have finished.
            ExecutingNotifications.Create(delivery);
            await delivery;
        }

        /// <summary>
        /// Uses the dictionary's default string comparer, so the name must match exactly, including
        /// case.
        /// </summary>
        public bool TryGetAssembly(string name, out Notification notificationAssembly)
        {
            return _notifications.TryGetValue(name, out notificationAssembly);
        }

        /// <summary>
        /// Returns without doing anything in three cases: shutdown requested or under way, no
        /// notification with that name, or Enabled reporting no listener. Notification.Execute logs
        /// its own exceptions, so awaiting here does not throw for failures inside the
        /// notification.
        /// </summary>
        public async Task Execute(string name, params object[] args)
        {
            // Do not execute if either cancellation has been requested or if assembly is disposing.
            if (_cancellationToken.IsCancellationRequested || _disposing)
            {
                return;
            }

            // Check that we're actually tracking the notification.
            if (!_notifications.TryGetValue(name, out var notificationAssembly))
            {
                return;
            }

            // Check that we have bindings for the notification.
            if (!notificationAssembly.Enabled)
            {
                return;
            }

            // Execute the notification and keep track of it whilst running.
            var task = notificationAssembly.Execute(args);
            ExecutingNotifications.Create(task);
            await task;
        }

        /// <summary>
        /// Only subclasses that have a public constructor taking Corrade, the configuration, Log
        /// and CancellationToken in that order get created. Any other subclass, or one whose
        /// constructor throws when invoked, ends up in the catch and is logged and skipped.
        /// </summary>
        private void LoadAssemblies()
        {
            // Reset first so the count logged at the end reflects only this load.
            Interlocked.Exchange(ref _count, 0);

            foreach (var type in Assembly.GetExecutingAssembly().GetTypes()
                         .Where(type => type.IsSubclassOf(typeof(Notification))))
            {
                try
                {
                    // Get the constructor
                    var constructorInfo = type.GetConstructor(new Type[]
                    {
                        typeof(Corrade), typeof(CorradeConfiguration.CorradeConfiguration), typeof(Log),
                        typeof(CancellationToken)
                    });
                    if (constructorInfo == null)
                    {
                        throw new ArgumentException(Strings.Could_not_create_assembly);
                    }

                    // Create a new instance
                    if (constructorInfo.Invoke(
                            new object[] { _corrade, _configuration, _log, _cancellationToken }) is not Notification
                        notificationAssembly)
                    {
                        throw new ArgumentException(Strings.Could_not_create_assembly);
                    }

                    // When two types report the same Name, the first one found keeps the slot and
                    // the later instance is disposed without being subscribed.
                    if (!_notifications.TryAdd(notificationAssembly.Name, notificationAssembly))
                    {
                        _log.Warn(new LogMessage(Strings.Unable_to_register_assembly,
                            notificationAssembly.Name));

                        notificationAssembly?.Dispose();
                        continue;
                    }

                    // Subscribed only after registration succeeds, so only registered instances
                    // feed OnNotificationData.
                    notificationAssembly.NotificationData += OnNotificationData;

                    Interlocked.Increment(ref _count);
                }
                catch (Exception exception)
                {
                    _log.Error(
                        new LogMessage(Strings.Could_not_instantiate_assembly, type, exception.Message),
                        exception);
                }
            }

            _log.Info(new LogMessage(Strings.Registering_notifications, Count));
        }

        /// <summary>
        /// Works on a copied list so the dictionary is not enumerated while instances are disposed.
        /// The handler is removed before Dispose so a disposed instance no longer reaches
        /// OnNotificationData. A failure for one instance is logged or ignored, the loop moves on,
        /// and the dictionary is cleared at the end.
        /// </summary>
        private void UnloadAssemblies()
        {
            var notificationAssemblies = new List<Notification>(_notifications.Values);
            for (var i = 0; i < notificationAssemblies.Count; i++)
            {
                try
                {
                    if (notificationAssemblies[i] is null)
                    {
                        continue;
                    }

                    _log.Debug(
                        new LogMessage(Strings.Disposing_assembly, "Notification",
                            notificationAssemblies[i].GetType().Name));

                    notificationAssemblies[i].NotificationData -= OnNotificationData;
                    notificationAssemblies[i].Dispose();
                    notificationAssemblies[i] = null;
                }
                catch (NullReferenceException)
                {
                    // Ignore null reference exceptions.
                }
                catch (ObjectDisposedException)
                {
                    notificationAssemblies[i] = null;
                }
                catch (Exception exception)
                {
                    _log.Error(
                        new LogMessage(Strings.Errors_encountered_whilst_disposing_object, exception.Message),
                        exception);
                }
            }

            _notifications.Clear();
        }

        /// <summary>
        /// Posts to every binding whose type matches exactly, once for each HTTP client whose group
        /// name matches the binding's group while ignoring case. For a group notification with a
        /// known group, only the client whose name equals that group exactly, case included, is
        /// used. Posts are awaited one after another, and a failed or non-OK response is logged
        /// before the loop continues.
        /// </summary>
        private async Task BroadcastHTTPBindings(string type, string payload, CorradeConfiguration.Group cfgGroup)
        {
            // Send the notification to all known HTTP bindings.
            foreach (var notificationBinding in _corrade.NotificationBindings.ListAll())
            {
                // Each read of the Binding property copies the list under its lock, so this check
                // and the loop below work on separate copies.
                if (notificationBinding.Bindings.Binding == null)
                {
                    continue;
                }

                foreach (var httpClient in _corrade.GroupHTTPClients)
                {
                    if (!string.Equals(notificationBinding.Group, httpClient.GroupName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    foreach (var groupBinding in notificationBinding.Bindings.Binding.Where(o => (o != null) && string.Equals(o.Type, type)))
                    {
                        if (string.Equals(type, "group") && (cfgGroup is not null) && !string.Equals(httpClient.GroupName, cfgGroup.Name))
                        {
                            continue;
                        }
                        _log.Debug(new LogMessage(Strings.Sending_notification,
                            groupBinding.Type, groupBinding.URL));
                        var result = await httpClient.Client.Post(groupBinding.URL, payload,
                            _cancellationToken);
                        // A result that carries an exception produces two warnings, one with the
                        // error message and one with the URL that got no response, and nothing
                        // further is checked for it.
                        if (result.Exception is not null)
                        {
                            _log.Warn(new LogMessage(Strings.HTTP_request_failed,
                                result.Exception.Message));
                            _log.Warn(new LogMessage(Strings.No_response_to_notification_delivery,
                                groupBinding.URL));
                            continue;
                        }

                        if (result.StatusCode != HttpStatusCode.OK)
                        {
                            _log.Warn(new LogMessage(Strings.Failed_delivering_notification,
                                groupBinding.URL, result.StatusCode));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Publishes to each matching subscription in turn, on that subscription's own topic and
        /// with its QoS value cast to the MQTTnet level. A failing publish is ignored, so the
        /// remaining subscriptions still get the message and the combined delivery task is not
        /// faulted by it.
        /// </summary>
        private async Task BroadcastMQTTSubscriptions(string type, string payload, CorradeConfiguration.Group cfgGroup)
        {
            if (_corrade.TrackedAssemblies is not { AreLoaded: true } ||
                !_corrade.TrackedAssemblies.TryGetAssembly<MQTTSubscription>(out var mqttSubscriptions))
            {
                return;
            }

            // Notify tracking subscriptions.
            foreach (var existingMQTTSubscription in mqttSubscriptions.OfType<MQTTSubscription>())
            {
                if (existingMQTTSubscription is not
                    {
                        Client: not null,
                        Options: not null
                    } subscription)
                {
                    continue;
                }

                if (subscription.Notifications?.Notification?.Contains(type) != true)
                {
                    continue;
                }

                // Same group rule as the HTTP path: for a group notification with a known group,
                // subscriptions of other groups are skipped, and the comparison is case-sensitive.
                if (string.Equals(type, "group") && (cfgGroup is not null) && !string.Equals(subscription.Group, cfgGroup.Name))
                {
                    continue;
                }

                var message = new MQTTnet.MqttApplicationMessageBuilder()
                    .WithTopic(subscription.Topic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)subscription.QoS)
                    .Build();
                try
                {
                    await subscription.Client.PublishAsync(message, _cancellationToken);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// This method and the three below it finish at once when their server is null, so the
        /// combined delivery never waits on an absent channel; otherwise the type, payload and
        /// group are passed on unchanged.
        /// </summary>
        private async Task BroadcastTCPServer(string type, string payload, CorradeConfiguration.Group cfgGroup)
        {
            if (_corrade.TCPServer is not null)
            {
                await _corrade.TCPServer.BroadcastTCPNotification(type, payload, cfgGroup);
            }
        }

        private async Task BroadcastUDPServer(string type, string payload, CorradeConfiguration.Group cfgGroup)
        {
            if (_corrade.UDPServer is not null)
            {
                await _corrade.UDPServer.BroadcastUDPNotification(type, payload, cfgGroup);
            }
        }

        private async Task BroadcastMQTTServer(string type, string payload, CorradeConfiguration.Group cfgGroup)
        {
            if (_corrade.MQTTServer is not null)
            {
                await _corrade.MQTTServer.Publish(type, payload, cfgGroup);
            }
        }

        private async Task BroadcastWebSocketsServer(string type, string payload, CorradeConfiguration.Group cfgGroup)
        {
            if (_corrade.WebSocketsServer is not null)
            {
                await _corrade.WebSocketsServer.Broadcast(type, payload, cfgGroup);
            }
        }
    }
}
