using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Strings = Corrade.Properties.Strings;

namespace Corrade
{
    namespace Servers
    {
        namespace MQTT
        {
            /// <summary>
            ///     An MQTT broker for the configured groups.
            ///     - Clients connect with user name = group name and password = group password.
            ///     - Topics live under the group name, which is their first level (<c>&lt;Group&gt;</c> exactly as
            ///     configured); a client may only subscribe and publish under its own group.
            ///     - Subscribing to <c>&lt;Group&gt;/&lt;notification&gt;</c> binds the client to that notification
            ///     (it must be allowed for the group); <c>&lt;Group&gt;/#</c> or <c>&lt;Group&gt;/+</c> binds it to all
            ///     the notifications allowed for the group. Notifications are published on
            ///     <c>&lt;Group&gt;/&lt;notification&gt;</c>.
            ///     - A message published on <c>&lt;Group&gt;</c> is a command (in the configured script language, with
            ///     its group and password like on every other server); its result is published on
            ///     <c>&lt;Group&gt;/result</c>, with the command's correlation data. Messages that clients publish are
            ///     not relayed to other clients.
            /// </summary>
            public class MQTTServer : IDisposable
            {
                private const string ResultTopic = "result";
                private const string GroupItem = "Corrade.Group";

                /// <summary>
                ///     The bindings by client identifier and topic filter.
                /// </summary>
                private readonly ConcurrentDictionary<(string Client, string Topic), MQTTClientBinding> _bindings =
                    new ConcurrentDictionary<(string, string), MQTTClientBinding>();

                private readonly ConcurrentDictionary<Task, byte> _commands = new ConcurrentDictionary<Task, byte>();
                private readonly Corrade _corrade;
                private readonly CancellationToken _corradeCancellationToken;
                private readonly Log _log;

                /// <summary>
                ///     The sender of the messages the broker injects; clients may not take it.
                /// </summary>
                private readonly string _serverClientId = $"Corrade-{Guid.NewGuid():N}";

                private readonly SemaphoreSlim _startStopLock = new SemaphoreSlim(1, 1);
                private readonly UTF8Encoding _utf8Encoding = new UTF8Encoding(false);
                private CorradeConfiguration.CorradeConfiguration _configuration;
                private bool _disposed;
                private MqttServer _mqttServer;
                private CancellationTokenSource _serverCancellationTokenSource;
                private string _settings;
                private Task _startStopTask;

                public MQTTServer(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
                                  CancellationToken cancellationToken)
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _corradeCancellationToken = cancellationToken;
                    _settings = Settings(_configuration);
                    _configuration.PropertyChanged += Configuration_PropertyChanged;
                    _startStopTask = StartStop(_configuration.Servers.MQTTServer.Enable);
                }

                public void Dispose()
                {
                    if (_disposed)
                        return;
                    _disposed = true;
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;
                    // Let running commands finish and publish their results before the broker stops.
                    Task.WaitAll(_commands.Keys.ToArray(), Constants.Corrade.servicesTimeout);
                    _startStopLock.Wait(CancellationToken.None);
                    try
                    {
                        Stop().Wait(CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn(new LogMessage(Strings.MQTT_publish_failed, ex.Message));
                    }
                    finally
                    {
                        _startStopLock.Release();
                    }
                }

                /// <summary>
                ///     The MQTT settings as one string, to tell whether a configuration change concerns this server.
                /// </summary>
                private static string Settings(CorradeConfiguration.CorradeConfiguration configuration)
                {
                    var mqtt = configuration.Servers?.MQTTServer;
                    return mqtt is null
                        ? string.Empty
                        : $"{mqtt.Enable}\n{mqtt.IPAddress}\n{mqtt.Port}\n{mqtt.Certificate?.Path}\n{mqtt.Certificate?.Password}";
                }

                // restart only when the MQTT settings changed
                private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
                {
                    _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
                    var settings = Settings(_configuration);
                    if (_disposed || string.Equals(Interlocked.Exchange(ref _settings, settings), settings,
                            StringComparison.Ordinal))
                        return;

                    _startStopTask = StartStop(_configuration.Servers.MQTTServer.Enable);
                }

                /// <summary>
                ///     Checks if any client is bound to a notification type.
                /// </summary>
                /// <param name="notification">the notification type to check</param>
                /// <returns>true if some client subscribed to the notification</returns>
                public bool HaveNotification(string notification)
                {
                    return _bindings.Values.Any(binding => binding.Notifications.Contains(notification));
                }

                /// <summary>
                ///     Publishes a notification on <c>&lt;Group&gt;/&lt;type&gt;</c> for every group with a client bound
                ///     to the type; <c>group</c> notifications only for the group they belong to.
                /// </summary>
                /// <param name="type">the notification type</param>
                /// <param name="payload">the serialized notification</param>
                /// <param name="cfgGroup">notifications group or null</param>
                public async Task Publish(string type, string payload, Group cfgGroup)
                {
                    var groups = _bindings.Values
                                          .Where(binding => binding.Notifications.Contains(type))
                                          .Select(binding => binding.Group)
                                          .Where(group => !string.Equals(type, "group", StringComparison.Ordinal) ||
                                                          cfgGroup is null ||
                                                          string.Equals(group, cfgGroup.Name, StringComparison.Ordinal))
                                          .Distinct(StringComparer.Ordinal);
                    foreach (var group in groups)
                        await Inject($"{group}/{type}", payload, null).ConfigureAwait(false);
                }

                private async Task Inject(string topic, string payload, byte[] correlationData)
                {
                    var mqttServer = _mqttServer;
                    var serverCancellationTokenSource = _serverCancellationTokenSource;
                    if (mqttServer is null || serverCancellationTokenSource is null)
                        return;
                    try
                    {
                        var message = new MqttApplicationMessageBuilder()
                                      .WithTopic(topic)
                                      .WithPayload(payload)
                                      .WithCorrelationData(correlationData)
                                      .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                                      .Build();
                        await mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(message)
                        {
                            SenderClientId = _serverClientId
                        }, serverCancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                    {
                        /* stopping */
                    }
                    catch (Exception ex)
                    {
                        _log.Warn(new LogMessage(Strings.MQTT_publish_failed, topic, ex.Message));
                    }
                }

                private async Task StartStop(bool start)
                {
                    await _startStopLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                    try
                    {
                        await Stop().ConfigureAwait(false);
                        if (start && !_disposed)
                            await Start().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(new LogMessage(Strings.Could_not_start_MQTT_server, ex.Message), ex);
                        try
                        {
                            await Stop().ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            /* already logged */
                        }
                    }
                    finally
                    {
                        _startStopLock.Release();
                    }
                }

                private async Task Start()
                {
                    var settings = _configuration.Servers.MQTTServer;
                    if (!IPAddress.TryParse(settings.IPAddress, out var ipAddress))
                    {
                        _log.Error(new LogMessage(Strings.Could_not_parse_IP_address, settings.IPAddress));
                        return;
                    }

                    X509Certificate2 certificate = null;
                    try
                    {
                        certificate = new X509Certificate2(settings.Certificate.Path, settings.Certificate.Password);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn(new LogMessage(Strings.Could_not_load_MQTT_server_certificate, ex.Message,
                            Strings.Server_running_in_insecure_mode));
                    }

                    // Bind only the configured address: the address family not configured gets IPAddress.None.
                    var ipv6 = ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
                    var v4 = ipv6 ? IPAddress.None : ipAddress;
                    var v6 = ipv6 ? ipAddress : IPAddress.None;
                    var builder = new MqttServerOptionsBuilder();
                    builder = certificate is null
                        ? builder.WithDefaultEndpoint()
                                 .WithDefaultEndpointBoundIPAddress(v4)
                                 .WithDefaultEndpointBoundIPV6Address(v6)
                                 .WithDefaultEndpointPort(settings.Port)
                        : builder.WithoutDefaultEndpoint()
                                 .WithEncryptedEndpoint()
                                 .WithEncryptedEndpointBoundIPAddress(v4)
                                 .WithEncryptedEndpointBoundIPV6Address(v6)
                                 .WithEncryptedEndpointPort(settings.Port)
                                 .WithEncryptionCertificate(certificate)
                                 .WithEncryptionSslProtocol(SslProtocols.Tls12 | SslProtocols.Tls13);

                    var mqttServer = new MqttServerFactory().CreateMqttServer(builder.Build());
                    mqttServer.ValidatingConnectionAsync += OnValidatingConnection;
                    mqttServer.ClientConnectedAsync += OnClientConnected;
                    mqttServer.ClientDisconnectedAsync += OnClientDisconnected;
                    mqttServer.InterceptingSubscriptionAsync += OnInterceptingSubscription;
                    mqttServer.ClientUnsubscribedTopicAsync += OnClientUnsubscribedTopic;
                    mqttServer.InterceptingPublishAsync += OnInterceptingPublish;
                    _serverCancellationTokenSource =
                        CancellationTokenSource.CreateLinkedTokenSource(_corradeCancellationToken);
                    _mqttServer = mqttServer;
                    await mqttServer.StartAsync().ConfigureAwait(false);
                    _log.Info(new LogMessage(Strings.MQTT_server_started, settings.IPAddress, settings.Port));
                }

                private async Task Stop()
                {
                    var mqttServer = _mqttServer;
                    _mqttServer = null;
                    _serverCancellationTokenSource?.Cancel();
                    // not disposed: commands still running hold its token
                    _serverCancellationTokenSource = null;
                    _bindings.Clear();
                    if (mqttServer is null)
                        return;
                    try
                    {
                        if (mqttServer.IsStarted)
                            await mqttServer.StopAsync(new MqttServerStopOptions()).ConfigureAwait(false);
                    }
                    finally
                    {
                        mqttServer.Dispose();
                        _bindings.Clear();
                    }
                }

                /// <summary>
                ///     The group a connected client authenticated as.
                /// </summary>
                private static string SessionGroup(System.Collections.IDictionary sessionItems)
                {
                    return sessionItems?[GroupItem] as string;
                }

                private async Task OnValidatingConnection(ValidatingConnectionEventArgs e)
                {
                    if (string.Equals(e.ClientId, _serverClientId, StringComparison.Ordinal))
                    {
                        e.ReasonCode = MqttConnectReasonCode.ClientIdentifierNotValid;
                        return;
                    }

                    if (string.IsNullOrEmpty(e.UserName) || !_configuration.Groups.TryGet(e.UserName, out var cfgGroup))
                    {
                        _log.Warn(new LogMessage(Strings.MQTT_subscription_to_unknown_group, e.UserName,
                            e.RemoteEndPoint));
                        e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                        return;
                    }

                    if (!await _corrade.Authentication.Authenticate(e.Password, cfgGroup.Name, e.CancellationToken)
                                       .ConfigureAwait(false))
                    {
                        _log.Warn(new LogMessage(Strings.MQTT_subscription_authentication_failure, cfgGroup.Name,
                            e.RemoteEndPoint));
                        e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                        return;
                    }

                    _log.Info(new LogMessage(Strings.MQTT_subscription_authentication_succeeded, cfgGroup.Name,
                        e.RemoteEndPoint));
                    e.SessionItems[GroupItem] = cfgGroup.Name;
                    e.ReasonCode = MqttConnectReasonCode.Success;
                }

                private Task OnClientConnected(ClientConnectedEventArgs e)
                {
                    // a fresh session: nothing of an earlier connection with the same identifier stays bound
                    RemoveBindings(e.ClientId);
                    _log.Info(new LogMessage(Strings.MQTT_client_connected, e.ClientId, e.UserName, e.RemoteEndPoint));
                    return Task.CompletedTask;
                }

                private Task OnClientDisconnected(ClientDisconnectedEventArgs e)
                {
                    // a takeover leaves the identifier to the new connection
                    if (e.DisconnectType != MqttClientDisconnectType.Takeover)
                        RemoveBindings(e.ClientId);
                    _log.Info(new LogMessage(Strings.MQTT_client_disconnected, e.ClientId, e.RemoteEndPoint));
                    return Task.CompletedTask;
                }

                private void RemoveBindings(string clientId)
                {
                    foreach (var key in _bindings.Keys.Where(key => string.Equals(key.Client, clientId,
                                 StringComparison.Ordinal)))
                        _bindings.TryRemove(key, out _);
                }

                private Task OnInterceptingSubscription(InterceptingSubscriptionEventArgs e)
                {
                    var group = SessionGroup(e.SessionItems);
                    var topic = e.TopicFilter.Topic ?? string.Empty;
                    if (group is null || !_configuration.Groups.TryGet(group, out var cfgGroup) ||
                        !string.Equals(topic, group, StringComparison.Ordinal) &&
                        !topic.StartsWith($"{group}/", StringComparison.Ordinal))
                    {
                        _log.Warn(new LogMessage(Strings.MQTT_subscription_failed, e.ClientId, topic));
                        e.Response.ReasonCode = MqttSubscribeReasonCode.NotAuthorized;
                        e.ProcessSubscription = false;
                        return Task.CompletedTask;
                    }

                    var notifications = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var level = topic.Length > group.Length ? topic[(group.Length + 1)..] : string.Empty;
                    switch (level)
                    {
                        case "#":
                        case "+":
                            notifications.UnionWith(cfgGroup.Notifications);
                            break;
                        case "":
                        case ResultTopic:
                            break;
                        default:
                            if (!cfgGroup.Notifications.Contains(level))
                            {
                                _log.Error(new LogMessage(Strings.Group_attempted_to_bind_to_unallowed_notification,
                                    cfgGroup.Name, level));
                                e.Response.ReasonCode = MqttSubscribeReasonCode.NotAuthorized;
                                e.ProcessSubscription = false;
                                return Task.CompletedTask;
                            }

                            notifications.Add(level);
                            break;
                    }

                    _bindings[(e.ClientId, topic)] = new MQTTClientBinding
                    {
                        Group = group,
                        Topic = topic,
                        Client = e.ClientId,
                        Notifications = notifications
                    };
                    _log.Info(new LogMessage(Strings.MQTT_client_subscribed, e.ClientId, topic));
                    if (notifications.Count != 0)
                        _log.Info(new LogMessage(Strings.Notification_subscription, "MQTT", e.ClientId,
                            string.Join(",", notifications)));
                    return Task.CompletedTask;
                }

                private Task OnClientUnsubscribedTopic(ClientUnsubscribedTopicEventArgs e)
                {
                    _bindings.TryRemove((e.ClientId, e.TopicFilter), out _);
                    return Task.CompletedTask;
                }

                private Task OnInterceptingPublish(InterceptingPublishEventArgs e)
                {
                    // the broker's own notifications and results
                    if (string.Equals(e.ClientId, _serverClientId, StringComparison.Ordinal))
                        return Task.CompletedTask;

                    // nothing a client publishes is relayed
                    e.ProcessPublish = false;

                    var group = SessionGroup(e.SessionItems);
                    var topic = e.ApplicationMessage.Topic;
                    _log.Info(new LogMessage(Strings.MQTT_client_published, e.ClientId, topic));
                    if (group is null || !string.Equals(topic, group, StringComparison.Ordinal))
                    {
                        _log.Warn(new LogMessage(Strings.MQTT_message_sent_to_topic_not_bound_by_any_client,
                            e.ClientId, topic));
                        e.Response.ReasonCode = MqttPubAckReasonCode.NotAuthorized;
                        return Task.CompletedTask;
                    }

                    var serverCancellationTokenSource = _serverCancellationTokenSource;
                    if (serverCancellationTokenSource is null)
                        return Task.CompletedTask;

                    // run the command apart so that the client's other packets are not held up
                    var command = ProcessCommand(group, _utf8Encoding.GetString(e.ApplicationMessage.Payload),
                        e.ApplicationMessage.CorrelationData);
                    _commands.TryAdd(command, 0);
                    _ = command.ContinueWith(task => _commands.TryRemove(task, out _), CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    return Task.CompletedTask;
                }

                private async Task ProcessCommand(string group, string message, byte[] correlationData)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(message))
                        {
                            _log.Warn(new LogMessage(Strings.Empty_MQTT_Message_Received, group));
                            return;
                        }

                        _log.Info(new LogMessage(Strings.Received_MQTT_message, group));

                        using var scriptInput = new ScriptInput(_corrade, _configuration);
                        if (!scriptInput.Process(message) ||
                            !scriptInput.TryGetValue("command", out var command) || command is not string)
                            return;

                        var commandAssemblies = _corrade.CommandAssemblies;
                        if (commandAssemblies is null)
                            return;

                        _log.Info(new LogMessage(Strings.MQTT_received_command, group, command));
                        var result = await commandAssemblies.Execute(scriptInput).ConfigureAwait(false);
                        if (result is null)
                        {
                            _log.Info(new LogMessage(Strings.MQTT_command_produced_no_result, group, command));
                            return;
                        }

                        using var scriptOutput = new ScriptOutput(_configuration);
                        await Inject($"{group}/{ResultTopic}", scriptOutput.Process(result), correlationData)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(new LogMessage(Strings.MQTT_publish_failed, group, ex.Message), ex);
                    }
                }
            }
        }
    }
}
