/*
 * Keeps a set of MQTT subscriptions, saved as XML in a state file, and one live MQTT client for
 * each subscription, both keyed by subscription ID. The constructor starts two tasks. Load reads
 * the file and connects a client for each entry. ConnectSubscriptions is a periodic loop that
 * creates missing clients and tears down clients whose subscription is gone. Each client
 * subscribes to its topic when it connects and reconnects after a delay when it drops. Received
 * messages go to the notification assemblies, and when the subscription's Execute flag is set they
 * are first run as commands, with the result published back to the same topic. Add and Remove
 * update both dictionaries, save the file and raise CollectionChanged, while _stateFileLock keeps
 * Load and Save apart.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Strings = Corrade.Properties.Strings;
using Corrade.Serialization;
using CorradeConfiguration;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using OpenMetaverse;
using OpenMetaverse.Types;
using LogMessage = Corrade.Logging.LogMessage;

namespace Corrade.Tracking
{
    public class MQTTSubscriptionUpdate : Tracked
    {
        /// <summary>
        /// One serializer for the MQTTSubscriptions root type, shared by Load and Save so both read
        /// and write the same XML shape.
        /// </summary>
        private static readonly System.Xml.Serialization.XmlSerializer MQTTSubscriptionsSerializer =
            new System.Xml.Serialization.XmlSerializer(typeof(MQTTSubscriptions));

        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private readonly FileSystemWatcher _mqttSubscriptionWatcher;
        /// <summary>
        /// OnFileSystemEvent uses this to run a reload 1000 ms after the watched file changes,
        /// rather than reloading inside the watcher callback.
        /// </summary>
        private readonly ScheduledContinuation _scheduledContinuation;

        /// <summary>
        /// Live clients keyed by subscription ID. Every handler finds its entry by comparing client
        /// instances, so an entry removed from here stops reconnects and message handling for that
        /// client.
        /// </summary>
        private readonly ConcurrentDictionary<UUID, ActiveClient> _activeClients = new();

        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Task _connectSubscriptionsTask;

        private Task _loadTask;
        /// <summary>
        /// Dispose cancels this source. Load and the connect loop link it with the external token,
        /// so either one stops them, while Add, Remove and Save watch only this one.
        /// </summary>
        private CancellationTokenSource _localCancellationTokenSource;

        /// <summary>
        /// A single-slot semaphore, so a reload from the watcher and a Save from Add or Remove
        /// never read and write the state file at the same time.
        /// </summary>
        private readonly SemaphoreSlim _stateFileLock = new(1, 1);

        /// <summary>
        /// The persisted set: Save writes exactly these values, and ConnectSubscriptions treats
        /// this dictionary as the list of clients that should exist.
        /// </summary>
        private readonly ConcurrentDictionary<UUID, MQTTSubscription> _subscriptions = new();

        public MQTTSubscriptionUpdate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _scheduledContinuation = new ScheduledContinuation();
            _localCancellationTokenSource = new CancellationTokenSource();
            // Watches only the subscriptions file for last-write changes. A Save from this class
            // also fires it, but the reload is harmless because Load uses TryAdd and
            // AddActiveClient skips IDs that already have a client.
            _mqttSubscriptionWatcher = new FileSystemWatcher(Files.StateDirectory,
                Files.MQTTSubscriptionsFile) {
                NotifyFilter = NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _mqttSubscriptionWatcher.Changed += OnFileSystemEvent;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            // Both tasks start from the constructor without being awaited. Dispose is where they
            // are waited on.
            _loadTask = Load(new[] { _cancellationToken, _localCancellationTokenSource.Token });
            _connectSubscriptionsTask = ConnectSubscriptions(new[] { _cancellationToken, _localCancellationTokenSource.Token });
        }

        public override Type Type => typeof(MQTTSubscription);

        protected override void Dispose(bool disposing)
        {
            _mqttSubscriptionWatcher.Changed -= OnFileSystemEvent;
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            // Cancel first, so the connect loop's delay and any pending lock wait end before the
            // blocking waits below.
            _localCancellationTokenSource?.Cancel();
            if (!_loadTask.IsCanceled && _loadTask != null)
            {
                try
                {
                    // Waits with no token so Dispose returns only after Load has finished. Load
                    // rethrows after logging, and the wait wraps that in an AggregateException.
                    _loadTask.Wait(CancellationToken.None);
                }
                catch (AggregateException)
                {
                    // Load logs its own failures before rethrowing.
                }
                _loadTask.Dispose();
                _loadTask = null;
            }

            _loadTask = null;
            if (!_connectSubscriptionsTask.IsCanceled && _connectSubscriptionsTask != null)
            {
                _connectSubscriptionsTask.Wait(CancellationToken.None);
                _connectSubscriptionsTask.Dispose();
                _connectSubscriptionsTask = null;
            }

            _connectSubscriptionsTask = null;
            // Each remaining client is asked to disconnect normally and is then disposed in
            // finally, even if the disconnect call throws.
            foreach (var client in _activeClients.Values)
            {
                try
                {
                    client.Client.DisconnectAsync(new MqttClientDisconnectOptions
                    {
                        Reason = MqttClientDisconnectOptionsReason.NormalDisconnection
                    }, CancellationToken.None);
                }
                finally
                {
                    client.Client?.Dispose();
                    client.Client = null;
                }
            }

            _subscriptions.Clear();
            _activeClients.Clear();
            base.Dispose(disposing);
        }

        private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
        {
            // The reload replaces _loadTask, so Dispose waits on the most recent load.
            _scheduledContinuation.Schedule(1000, () =>
            {
                _loadTask = Load(new[] { _cancellationToken, _localCancellationTokenSource.Token });
            });
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the latest configuration instance, which the message handler passes to
            // ScriptInput and ScriptOutput.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Replaces any subscription with the same ID. The old entry and its client are removed,
        /// and the client is disconnected and disposed before the new subscription is stored,
        /// connected and saved. For example, re-adding ID X with a new host closes the old
        /// connection and opens one to the new host. The method is async void, so callers get
        /// nothing to await.
        /// </summary>
        public async void Add(MQTTSubscription mqttSubscription)
        {
            if (_subscriptions.TryRemove(mqttSubscription.ID, out var storeSubscription)
                && _activeClients.TryRemove(storeSubscription.ID, out var storeClient))
            {
                await storeClient.Client.DisconnectAsync(new MqttClientDisconnectOptions
                {
                    Reason = MqttClientDisconnectOptionsReason.NormalDisconnection
                }, _cancellationToken);
                storeClient.Client?.Dispose();
                storeClient.Client = null;
            }

            // Fails only if another call stored the same ID after the removal above. In that case
            // it logs and stops, with no connect, save or event.
            if (!_subscriptions.TryAdd(mqttSubscription.ID, mqttSubscription))
            {
                _log.Info(new LogMessage(Strings.Unable_to_add_MQTT_subscription));
                return;
            }

            // The connection is attempted before the save, and the Add event is raised only after
            // the file has been written.
            await AddActiveClient(mqttSubscription, _localCancellationTokenSource.Token);
            await Save(_localCancellationTokenSource.Token);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                mqttSubscription));
        }

        /// <summary>
        /// Each pass first creates clients for subscriptions that lack one, then runs
        /// RemoveActiveClient on every client, which drops only those whose ID has left
        /// _subscriptions. Cancellation or disposal ends the loop quietly; any other exception is
        /// logged and also ends it.
        /// </summary>
        private async Task ConnectSubscriptions(CancellationToken[] cancellationTokens)
        {
            try
            {
                using var cancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens);
                var cancellationToken = cancellationTokenSource.Token;
                do
                {
                    // The delay comes first, so the first reconciliation happens one interval
                    // after construction, while Load is connecting the saved entries.
                    await Task.Delay(Constants.Corrade.mqttSubscriptionConnectInterval, cancellationTokenSource.Token);
                    // Create clients that are in the set of subscriptions, but do not have a corresponding active client.
                    await Task.WhenAll(_subscriptions.Values.Select(client => AddActiveClient(client, cancellationToken)));
                    // Remove clients that are in the set of active clients, but do not have a corresponding subscription entry.
                    await Task.WhenAll(_activeClients.Values.Select(client => RemoveActiveClient(client, cancellationToken)));
                } while (!cancellationTokenSource.Token.IsCancellationRequested);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.MQTT_subscriptions_connect_thread_failure, ex.Message), ex);
            }
        }

        /// <summary>
        /// A no-op while the subscription still exists. Otherwise the entry is unregistered before
        /// the disconnect, so the DisconnectedAsync handler no longer finds it and does not
        /// reconnect.
        /// </summary>
        private async Task RemoveActiveClient(ActiveClient activeClient, CancellationToken token)
        {
            if (_subscriptions.ContainsKey(activeClient.ID))
                return;
            _activeClients.TryRemove(activeClient.ID, out _);
            try
            {
                await activeClient.Client.DisconnectAsync(new MqttClientDisconnectOptions
                {
                    Reason = MqttClientDisconnectOptionsReason.NormalDisconnection
                }, token);
            }
            finally
            {
                activeClient.Client?.Dispose();
                activeClient.Client = null;
            }
        }

        /// <summary>
        /// The early return keeps at most one client per ID. The built client and options are also
        /// stored on the subscription object itself.
        /// </summary>
        private async Task AddActiveClient(MQTTSubscription subscription, CancellationToken token)
        {
            // Check if a client already exists for the subscription.
            if (_activeClients.ContainsKey(subscription.ID))
                return;
            // 60000 ms is the connect timeout passed to the options builder.
            var options = BuildTrackedMQTTClient(subscription, 60000);
            var mqttClient = new MqttClientFactory().CreateMqttClient();
            subscription.Client = mqttClient;
            subscription.Options = options;
            // The lookup by instance stops reconnects for clients that were removed. A tracked
            // client waits the reconnect interval and then reconnects with its stored options, and
            // failures are only logged.
            mqttClient.DisconnectedAsync += async e =>
            {
                _log.Info(new LogMessage(Strings.MQTT_connection_severed, e.Exception?.Message));
                var activeClient = _activeClients.Values.FirstOrDefault(client => client.Client == mqttClient);
                if (activeClient is null)
                    return;
                try
                {
                    await Task.Delay(Constants.Corrade.mqttSubscriptionReconnectInterval, token);
                    await mqttClient.ConnectAsync(activeClient.Options, token);
                }
                catch (Exception ex)
                {
                    _log.Warn(new LogMessage(Strings.MQTT_failed_re_establishing_connection, $"{activeClient.Subscription.Host}:{activeClient.Subscription.Port}", ex.Message));
                }

            };
            // Attach connection handler to subscribe to the topic after connecting a client.
            mqttClient.ConnectedAsync += async e =>
            {
                _log.Info(new LogMessage(Strings.MQTT_connection_established));
                var activeClient = _activeClients.Values.FirstOrDefault(client => client.Client == mqttClient);
                if (activeClient is null)
                    return;
                try
                {
                    var topicFilter = new MqttTopicFilterBuilder()
                        .WithNoLocal(true)
                        .WithTopic(activeClient.Subscription.Topic)
                        .WithQualityOfServiceLevel(
                            (MqttQualityOfServiceLevel)activeClient.Subscription.QoS)
                        .Build();
                    // Create a new client subscription for the topic.
                    var clientSubscribeOptions = new MqttClientSubscribeOptionsBuilder()
                        .WithTopicFilter(topicFilter).Build();
                    await mqttClient.SubscribeAsync(clientSubscribeOptions, token);
                }
                catch (Exception ex)
                {
                    // When the subscribe fails, the client disconnects while it is still tracked,
                    // so the disconnect handler tries again after the reconnect interval.
                    _log.Warn(new LogMessage(Strings.MQTT_subscription_failed, ex.Message));
                    await activeClient.Client.DisconnectAsync(new MqttClientDisconnectOptions
                    {
                        Reason = MqttClientDisconnectOptionsReason.NormalDisconnection
                    }, token);
                }
            };
            // Attach a message handler to process incoming messages.
            mqttClient.ApplicationMessageReceivedAsync += async e =>
            {
                var activeClient = _activeClients.Values.FirstOrDefault(client => client.Client == mqttClient);
                if (activeClient is null)
                    return;
                // Process messages if the subscription has the execution flag set.
                if (_subscriptions.TryGetValue(activeClient.ID, out var mqttSubscription) && mqttSubscription.Execute)
                {
                    if (!e.ApplicationMessage.Payload.IsEmpty)
                        using (var scriptInput = new ScriptInput(_corrade, _configuration))
                            if (scriptInput.Process(
                                    Encoding.UTF8.GetString(e.ApplicationMessage.Payload)) &&
                                scriptInput.ContainsKey("command"))
                            {
                                var result = await _corrade.CommandAssemblies.Execute(scriptInput);
                                using (var scriptOutput = new ScriptOutput(_configuration))
                                {
                                    var outputMessage = scriptOutput.Process(result);
                                    if (outputMessage is not null)
                                        await activeClient.Client.PublishAsync(
                                            new MqttApplicationMessageBuilder().WithTopic(e.ApplicationMessage.Topic)
                                                .WithPayload(outputMessage).Build(), token);
                                }
                            }
                }

                try
                {
                    // The notification carries the subscription's ID, Group and Type together with
                    // the raw payload and the actual topic, which can differ from a wildcard
                    // filter.
                    var notification = new MQTTMessage
                    {
                        Group = activeClient.Subscription.Group,
                        Payload = e.ApplicationMessage.Payload,
                        Type = activeClient.Subscription.Type,
                        Topic = e.ApplicationMessage.Topic,
                        ID = activeClient.ID
                    };
                    // Cancellation, disposal and null-reference exceptions from the notification
                    // assemblies are dropped here, so they never reach the MQTT client.
                    await _corrade.NotificationAssemblies.Execute("MQTT", notification);
                }
                catch (OperationCanceledException)
                {
                    // ignored
                }
                catch (ObjectDisposedException)
                {
                    // ignored
                }
                catch (NullReferenceException)
                {
                    // ignored
                }
            };
            // The client is registered before connecting, because the ConnectedAsync handler looks
            // it up by instance and would otherwise skip the topic subscription.
            _activeClients.TryAdd(subscription.ID,
                new ActiveClient
                {
                    Client = mqttClient,
                    // Preserve the client options for reconnection.
                    Options = options,
                    ID = subscription.ID,
                    Subscription = subscription
                });
            try
            {
                await mqttClient.ConnectAsync(options, token);
            }
            catch (Exception ex)
            {
                // A failed first connect is only logged. The client stays registered under its ID,
                // so this method will return early for that ID later.
                _log.Warn(new LogMessage(Strings.MQTT_failed_re_establishing_connection, ex.Message));
            }
        }

        /// <summary>
        /// Creates the state directory if needed and returns when there is no file. It also returns
        /// if cancelled while waiting for the lock. Entries go in with TryAdd, so IDs already
        /// present keep their current object. A read or parse failure is logged and rethrown, and
        /// the finally block releases the lock on every exit, including the early returns inside
        /// the try.
        /// </summary>
        private async Task Load(CancellationToken[] cancellationTokens)
        {
            using var cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens);
            var cancellationToken = cancellationTokenSource.Token;
            var fileInfo = new FileInfo(StateFile);
            if (!fileInfo.Exists)
                Directory.CreateDirectory(fileInfo.Directory!.FullName);
            if (!File.Exists(StateFile))
                return;
            try
            {
                await _stateFileLock.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                using var StateFileStream = new StreamReader(StateFile);
                try
                {
                    var input = (MQTTSubscriptions)MQTTSubscriptionsSerializer.Deserialize(StateFileStream);
                    if (input?.MQTTSubscription == null)
                        return;
                    foreach (var mqttSubscription in input.MQTTSubscription)
                    {
                        _subscriptions.TryAdd(mqttSubscription.ID, mqttSubscription);
                        // Connects are awaited one at a time, in file order, while the file lock
                        // is still held.
                        await AddActiveClient(mqttSubscription, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn(new LogMessage(Strings.Unable_to_read_MQTT_subscriptions_state_file, StateFile,
                        ex.Message));
                    throw;
                }
            }
            finally
            {
                try
                {
                    _stateFileLock.Release();
                }
                catch (SemaphoreFullException)
                {
                }
            }
        }

        /// <summary>
        /// A snapshot of all current subscriptions replaces the file contents. If cancelled while
        /// waiting for the lock, nothing is written. Write errors are logged and not thrown, so
        /// callers continue as if the save succeeded.
        /// </summary>
        private async Task Save(CancellationToken cancellationToken)
        {
            try
            {
                await _stateFileLock.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                // Opening the StreamWriter on the path overwrites the file, and the await using
                // flushes and closes it before the lock is released in finally.
                await using var StateFileStream = new StreamWriter(StateFile);
                MQTTSubscriptionsSerializer.Serialize(StateFileStream, new MQTTSubscriptions
                {
                    MQTTSubscription = _subscriptions.Values.ToArray()
                });
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage("{0}: {1}", StateFile, ex.Message), ex);
            }
            finally
            {
                try
                {
                    _stateFileLock.Release();
                }
                catch (SemaphoreFullException)
                {
                }
            }
        }

        /// <summary>
        /// Builds MQTT 5.0 options with the given timeout, a one-minute keep-alive, TCP to the
        /// subscription's host and port with either address family allowed, and its username and
        /// password.
        /// </summary>
        private static MqttClientOptions BuildTrackedMQTTClient(MQTTSubscription mqttSubscription,
            int millisecondsTimeout)
            => new MqttClientOptionsBuilder()
                .WithProtocolVersion(MqttProtocolVersion.V500)
                .WithTimeout(TimeSpan.FromMilliseconds(millisecondsTimeout))
                .WithKeepAlivePeriod(TimeSpan.FromMinutes(1))
                .WithTcpServer(mqttSubscription.Host, mqttSubscription.Port, AddressFamily.Unspecified)
                .WithCredentials(mqttSubscription.Username, mqttSubscription.Password)
                .Build();

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Static, so every instance reads and writes the same path unless it is reassigned.
        /// </summary>
        public static string StateFile { get; set; } = Files.MQTTSubscriptionsFilePath;

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        public override void Add<T>(T tracked)
        {
            Add(tracked as MQTTSubscription);
        }

        /// <summary>
        /// Only the subscription dictionary is emptied, with no save and no event. The connect
        /// loop's next pass disconnects the clients left behind.
        /// </summary>
        public override void Clear()
        {
            _subscriptions.Clear();
        }

        /// <summary>
        /// The return value only tells whether the ID exists; item is null when the stored
        /// subscription is not a T.
        /// </summary>
        public override bool TryGet<T>(UUID id, out T item)
        {
            _ = _subscriptions.TryGetValue(id, out var subscription);
            if (subscription is not null)
            {
                item = subscription as T;
                return true;
            }

            item = null;
            return false;
        }

        /// <summary>
        /// An unknown ID returns with no save and no event. The client is found by subscription
        /// reference, then unregistered and disposed before the file is saved and the Remove event
        /// is raised.
        /// </summary>
        public override async void Remove<T>(UUID tracked)
        {
            if (!_subscriptions.TryRemove(tracked, out var mqttSubscription))
                return;
            var activeClient = _activeClients.Values.FirstOrDefault(client => client.Subscription == mqttSubscription);
            if (activeClient is not null)
            {
                _activeClients.TryRemove(mqttSubscription.ID, out _);
                activeClient.Client?.Dispose();
                activeClient.Client = null;
            }

            await Save(_localCancellationTokenSource.Token);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                mqttSubscription));
        }

        public override IEnumerator GetEnumerator()
        {
            return _subscriptions.Values.GetEnumerator();
        }

        /// <summary>
        /// Pairs a live client with its subscription and the options reused by the reconnect
        /// handler.
        /// </summary>
        private class ActiveClient
        {
            public UUID ID { get; set; }
            public IMqttClient Client { get; set; }
            public MQTTSubscription Subscription { get; set; }
            public MqttClientOptions Options { get; set; }
        }
    }
}
