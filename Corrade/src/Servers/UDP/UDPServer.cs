using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using Strings = Corrade.Properties.Strings;

namespace Corrade
{
    namespace Servers
    {
        namespace UDP
        {
            /// <summary>
            ///     Takes commands and hands out notifications over UDP; every datagram is one UTF-8 message in the
            ///     configured script language.
            ///     - A datagram with a <c>command</c> runs it; the result goes back in one datagram to the sender.
            ///     - A datagram with <c>group</c> and <c>password</c> but no <c>command</c> subscribes the sending
            ///     endpoint to the notifications listed in <c>type</c> (CSV, each one allowed for the group), replacing
            ///     what that endpoint had before; without <c>type</c> the endpoint is unsubscribed. The sender gets a
            ///     datagram back with <c>success</c> and the <c>type</c> now bound.
            ///     Subscriptions last until they are replaced or the server stops.
            /// </summary>
            public class UDPServer : IDisposable
            {
                private readonly ConcurrentDictionary<IPEndPoint, UDPClientBinding> _clients =
                    new ConcurrentDictionary<IPEndPoint, UDPClientBinding>();

                private readonly ConcurrentDictionary<Task, byte> _commands = new ConcurrentDictionary<Task, byte>();
                private readonly Corrade _corrade;
                private readonly CancellationToken _corradeCancellationToken;
                private readonly Log _log;
                private readonly BufferBlock<UDPMessage> _messageQueue = new BufferBlock<UDPMessage>();
                private readonly HashSet<string> _notifications = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                private readonly SemaphoreSlim _notificationsLock = new SemaphoreSlim(1, 1);
                private readonly object _startStopLock = new object();
                private readonly UTF8Encoding _utf8Encoding = new UTF8Encoding(false);
                private CorradeConfiguration.CorradeConfiguration _configuration;
                private bool _disposed;
                private IPEndPoint _endPoint;
                private Task _processMessageQueueTask;
                private Task _processUDPDatagramsTask;
                private CancellationTokenSource _serverCancellationTokenSource;
                private string _settings;
                private UdpClient _udpClient;

                public UDPServer(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
                                 CancellationToken cancellationToken)
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _corradeCancellationToken = cancellationToken;
                    _settings = Settings(_configuration);
                    _configuration.PropertyChanged += Configuration_PropertyChanged;
                    StartStop(_configuration.Servers.UDPServer.Enable);
                }

                public event EventHandler<UDPReceiveResultEventArgs> DatagramReceived;

                public void Dispose()
                {
                    lock (_startStopLock)
                    {
                        if (_disposed)
                            return;
                        _disposed = true;
                        _configuration.PropertyChanged -= Configuration_PropertyChanged;
                        // Let running commands finish and send their replies before the socket closes.
                        Task.WaitAll(_commands.Keys.ToArray(), Constants.Corrade.servicesTimeout);
                        Stop();
                    }
                }

                /// <summary>
                ///     The UDP settings as one string, to tell whether a configuration change concerns this server.
                /// </summary>
                private static string Settings(CorradeConfiguration.CorradeConfiguration configuration)
                {
                    var udp = configuration.Servers?.UDPServer;
                    return udp is null ? string.Empty : $"{udp.Enable}\n{udp.IPAddress}\n{udp.Port}";
                }

                // restart only when the UDP settings changed
                private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
                {
                    _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
                    var settings = Settings(_configuration);
                    lock (_startStopLock)
                    {
                        if (_disposed || string.Equals(settings, _settings, StringComparison.Ordinal))
                            return;
                        _settings = settings;
                    }

                    StartStop(_configuration.Servers.UDPServer.Enable);
                }

                /// <summary>
                ///     Checks if any UDP subscriber is bound to a notification type.
                /// </summary>
                /// <param name="notification">the notification type to check</param>
                /// <returns>true if some endpoint subscribed to the notification</returns>
                public bool HaveNotification(string notification)
                {
                    _notificationsLock.Wait();
                    try
                    {
                        return _notifications.Contains(notification);
                    }
                    finally
                    {
                        _notificationsLock.Release();
                    }
                }

                /// <summary>
                ///     Sends a notification to every subscribed endpoint that is bound to its type.
                /// </summary>
                /// <param name="type">the notification type</param>
                /// <param name="payload">the serialized notification</param>
                /// <param name="cfgGroup">notifications group or null</param>
                public async Task BroadcastUDPNotification(string type, string payload, CorradeConfiguration.Group cfgGroup)
                {
                    var serverCancellationTokenSource = _serverCancellationTokenSource;
                    if (_clients.IsEmpty || serverCancellationTokenSource is null)
                        return;

                    try
                    {
                        await _messageQueue.SendAsync(new UDPNotification
                        {
                            Type = type,
                            Message = payload,
                            Group = cfgGroup
                        }, serverCancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                    {
                        /* stopping */
                    }
                }

                private void StartStop(bool start)
                {
                    lock (_startStopLock)
                    {
                        Stop();
                        if (!start || _disposed)
                            return;
                        try
                        {
                            Start();
                        }
                        catch (Exception ex)
                        {
                            _log.Error(new LogMessage(Strings.Could_not_start_UDP_server, ex.Message), ex);
                            Stop();
                        }
                    }
                }

                private void Start()
                {
                    if (!IPAddress.TryParse(_configuration.Servers.UDPServer.IPAddress, out var ipAddress))
                    {
                        _log.Error(new LogMessage(Strings.Could_not_parse_IP_address,
                            _configuration.Servers.UDPServer.IPAddress));
                        return;
                    }

                    _udpClient = new UdpClient(new IPEndPoint(ipAddress, _configuration.Servers.UDPServer.Port));
                    _endPoint = (IPEndPoint)_udpClient.Client.LocalEndPoint;
                    _serverCancellationTokenSource =
                        CancellationTokenSource.CreateLinkedTokenSource(_corradeCancellationToken);
                    DatagramReceived += OnDatagramReceived;
                    _processUDPDatagramsTask = ProcessUDPDatagrams(_udpClient, _serverCancellationTokenSource.Token);
                    _processMessageQueueTask = ProcessMessageQueue(_udpClient, _serverCancellationTokenSource.Token);
                    _log.Info(new LogMessage(Strings.UDP_server_started, _endPoint.Address, _endPoint.Port));
                }

                private void Stop()
                {
                    DatagramReceived -= OnDatagramReceived;
                    if (_udpClient is null)
                        return;

                    _serverCancellationTokenSource?.Cancel();
                    try
                    {
                        Task.WaitAll(new[] { _processUDPDatagramsTask, _processMessageQueueTask }
                                     .Where(task => task is not null).ToArray());
                    }
                    catch (Exception)
                    {
                        /* the tasks log their own errors */
                    }

                    _udpClient.Dispose();
                    _udpClient = null;
                    _processUDPDatagramsTask = null;
                    _processMessageQueueTask = null;
                    // not disposed: commands still running hold its token
                    _serverCancellationTokenSource = null;
                    // drop what was queued for the old socket
                    _messageQueue.TryReceiveAll(out _);
                    _clients.Clear();
                    RebuildNotifications();
                    _log.Info(new LogMessage(Strings.UDP_server_stopped, _endPoint?.Address, _endPoint?.Port));
                }

                private async Task ProcessUDPDatagrams(UdpClient udpClient, CancellationToken cancellationToken)
                {
                    do
                    {
                        try
                        {
                            var datagram = await udpClient.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                            DatagramReceived?.Invoke(this, new UDPReceiveResultEventArgs(datagram));
                        }
                        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                        {
                            return;
                        }
                        catch (SocketException ex)
                        {
                            // e.g. an ICMP port unreachable for an earlier reply: the socket is still good
                            _log.Warn(new LogMessage(Strings.UDP_processing_error, ex.Message));
                        }
                        catch (Exception ex)
                        {
                            _log.Error(new LogMessage(Strings.UDP_processing_error, ex.Message), ex);
                        }
                    } while (!cancellationToken.IsCancellationRequested);
                }

                private void OnDatagramReceived(object sender, UDPReceiveResultEventArgs e)
                {
                    var serverCancellationTokenSource = _serverCancellationTokenSource;
                    if (serverCancellationTokenSource is null)
                        return;
                    var command = ProcessDatagram(e.UdpReceiveResult, serverCancellationTokenSource.Token);
                    _commands.TryAdd(command, 0);
                    _ = command.ContinueWith(task => _commands.TryRemove(task, out _), CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }

                private async Task ProcessDatagram(UdpReceiveResult datagram, CancellationToken cancellationToken)
                {
                    try
                    {
                        var message = _utf8Encoding.GetString(datagram.Buffer);
                        _log.Info(new LogMessage(Strings.Received_UDP_message, datagram.RemoteEndPoint,
                            Regex.Replace(message, "(password=)[^&]*", "$1***", RegexOptions.IgnoreCase)));

                        using var scriptInput = new ScriptInput(_corrade, _configuration);
                        if (!scriptInput.Process(message))
                            return;

                        if (scriptInput.TryGetValue("command", out var command) && command is string)
                        {
                            _log.Info(new LogMessage(Strings.UDP_received_command, datagram.RemoteEndPoint, command));
                            var commandAssemblies = _corrade.CommandAssemblies;
                            if (commandAssemblies is null)
                                return;
                            var result = await commandAssemblies.Execute(scriptInput).ConfigureAwait(false);
                            if (result is null)
                                return;
                            using var scriptOutput = new ScriptOutput(_configuration);
                            await _messageQueue.SendAsync(new UDPCommandReply
                            {
                                Group = scriptInput.TryGetValue("group", out var group) ? group as string : null,
                                IPEndPoint = datagram.RemoteEndPoint,
                                Message = scriptOutput.Process(result)
                            }, cancellationToken).ConfigureAwait(false);
                            return;
                        }

                        await Subscribe(scriptInput, datagram.RemoteEndPoint, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                    {
                        /* stopping */
                    }
                    catch (Exception ex)
                    {
                        _log.Error(new LogMessage(Strings.UDP_processing_error, ex.Message), ex);
                    }
                }

                /// <summary>
                ///     Binds (or, without types, unbinds) the endpoint to the notifications of a subscription datagram.
                /// </summary>
                private async Task Subscribe(ScriptInput scriptInput, IPEndPoint endPoint,
                                             CancellationToken cancellationToken)
                {
                    if (!scriptInput.GetAs("group", out string group) ||
                        !scriptInput.GetAs("password", out string password))
                        return;

                    if (!_configuration.Groups.TryGet(group, out var cfgGroup) ||
                        !await _corrade.Authentication.Authenticate(password, group, cancellationToken)
                                       .ConfigureAwait(false))
                    {
                        _log.Warn(new LogMessage(Strings.UDP_authentication_failed, endPoint));
                        return;
                    }

                    _log.Info(new LogMessage(Strings.UDP_authentication_succeded, endPoint));

                    if (!scriptInput.GetAs("type", out CSV types))
                        types = new CSV();
                    var notifications = new HashSet<string>(types.Where(type => !string.IsNullOrEmpty(type)),
                        StringComparer.OrdinalIgnoreCase);

                    var success = true;
                    foreach (var notification in notifications.Where(notification =>
                                 !cfgGroup.Notifications.Contains(notification)))
                    {
                        _log.Error(new LogMessage(Strings.Group_attempted_to_bind_to_unallowed_notification,
                            cfgGroup.Name, notification));
                        success = false;
                    }

                    if (success)
                    {
                        if (notifications.Count == 0)
                            _clients.TryRemove(endPoint, out _);
                        else
                            _clients[endPoint] = new UDPClientBinding
                            {
                                Group = cfgGroup.Name,
                                IPEndPoint = endPoint,
                                Notifications = notifications
                            };
                        RebuildNotifications();
                        _log.Info(new LogMessage(Strings.Notification_subscription, "UDP", endPoint,
                            string.Join(",", notifications)));
                    }

                    using var scriptOutput = new ScriptOutput(_configuration);
                    await _messageQueue.SendAsync(new UDPCommandReply
                    {
                        Group = cfgGroup.Name,
                        IPEndPoint = endPoint,
                        Message = scriptOutput.Process(new Dictionary<string, object>
                        {
                            { "group", cfgGroup.Name },
                            { "success", success ? "True" : "False" },
                            {
                                "type", _clients.TryGetValue(endPoint, out var binding)
                                    ? binding.Notifications.ToArray()
                                    : Array.Empty<string>()
                            }
                        })
                    }, cancellationToken).ConfigureAwait(false);
                }

                private void RebuildNotifications()
                {
                    var notifications = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var client in _clients.Values.Where(client => client?.Notifications is not null))
                        notifications.UnionWith(client.Notifications);

                    _notificationsLock.Wait();
                    try
                    {
                        _notifications.Clear();
                        _notifications.UnionWith(notifications);
                    }
                    finally
                    {
                        _notificationsLock.Release();
                    }
                }

                private async Task ProcessMessageQueue(UdpClient udpClient, CancellationToken cancellationToken)
                {
                    do
                    {
                        try
                        {
                            switch (await _messageQueue.ReceiveAsync(cancellationToken).ConfigureAwait(false))
                            {
                                case UDPCommandReply reply when !string.IsNullOrEmpty(reply.Message):
                                    await udpClient.SendAsync(_utf8Encoding.GetBytes(reply.Message), reply.IPEndPoint,
                                        cancellationToken).ConfigureAwait(false);
                                    break;
                                case UDPNotification notification:
                                    await SendUDPNotification(udpClient, notification, cancellationToken)
                                        .ConfigureAwait(false);
                                    break;
                            }
                        }
                        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                        {
                            return;
                        }
                        catch (Exception ex)
                        {
                            // e.g. a reply larger than a datagram
                            _log.Error(new LogMessage(Strings.UDP_notification_and_callback_thread_failure,
                                ex.Message), ex);
                        }
                    } while (!cancellationToken.IsCancellationRequested);
                }

                private async Task SendUDPNotification(UdpClient udpClient, UDPNotification notification,
                                                       CancellationToken cancellationToken)
                {
                    var bytes = _utf8Encoding.GetBytes(notification.Message);
                    foreach (var client in _clients.Values.Where(client =>
                                 client.Notifications?.Contains(notification.Type) == true))
                    {
                        if (string.Equals(notification.Type, "group", StringComparison.Ordinal)
                            && notification.Group is not null
                            && !string.Equals(client.Group, notification.Group.Name, StringComparison.Ordinal))
                            continue;

                        try
                        {
                            await udpClient.SendAsync(bytes, client.IPEndPoint, cancellationToken)
                                           .ConfigureAwait(false);
                        }
                        catch (SocketException ex)
                        {
                            _log.Warn(new LogMessage(Strings.UDP_processing_error, client.IPEndPoint, ex.Message));
                        }
                    }
                }

                /// <summary>
                ///     A command result or subscription answer for the endpoint that sent the datagram.
                /// </summary>
                private class UDPCommandReply : UDPCommandCallback
                {
                    public IPEndPoint IPEndPoint { get; set; }
                }
            }
        }
    }
}
