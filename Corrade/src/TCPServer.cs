/*
 * Runs a TCP listener that accepts clients, optionally wraps each connection in TLS and a deflate
 * decompressor, authenticates the first line as a group and password, and then reads each later
 * line as a command. Each authenticated connection gets a binding keyed by its socket handle in a
 * concurrent dictionary. Command results and notifications from BroadcastTCPNotification both go
 * into one buffer block, and a single queue task drains it and writes to the matching clients. The
 * union of notification types subscribed by the bound clients is kept under a one-slot semaphore
 * so HaveNotification can answer without scanning clients. Configuration changes go through
 * StartStop, which stops everything before starting again; Dispose unhooks, stops and waits for
 * both background loops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using CorradeConfiguration;
using Group = CorradeConfiguration.Group;
using Strings = Corrade.Properties.Strings;

namespace Corrade
{
    namespace Servers
    {
        namespace TCP
        {
            public class TCPServer : IDisposable
            {
                /// <summary>
                /// Bindings of authenticated clients keyed by socket handle. Entries are added only
                /// after authentication and the notification checks in ProcessClientStream pass.
                /// They are removed when the connection handler ends, when a send to the client
                /// fails, or on Stop.
                /// </summary>
                private readonly ConcurrentDictionary<IntPtr, TCPClientBinding> _clients;
                private readonly Corrade _corrade;
                private readonly CancellationToken _corradeCancellationToken;
                private readonly Log _log;
                private readonly BufferBlock<TCPMessage> _messageQueue;
                /// <summary>
                /// Union of the notification types of the bound clients, compared
                /// case-insensitively. It is read by HaveNotification and rewritten from the send
                /// paths, ProcessClientStream and Stop, so every access takes _notificationsLock.
                /// </summary>
                private readonly HashSet<string> _notifications;
                /// <summary>
                /// One holder at a time, always taken with a synchronous Wait and released in a
                /// finally block.
                /// </summary>
                private readonly SemaphoreSlim _notificationsLock = new SemaphoreSlim(initialCount: 1, maxCount: 1);
                /// <summary>
                /// Passing false means no byte order mark is written, so each line sent to a client
                /// starts directly with the message text; the same encoding decodes incoming lines.
                /// </summary>
                private readonly UTF8Encoding _utf8Encoding;
                private CorradeConfiguration.CorradeConfiguration _configuration;
                /// <summary>
                /// Set by Start when the certificate cannot be loaded; connections then use the raw
                /// network stream without TLS.
                /// </summary>
                private bool _insecure;
                private TcpListener _listener;
                private Task _processMessageQueueTask;
                private Task _processTCPClientsTask;
                /// <summary>
                /// Created fresh in each Start and cancelled in Stop; linked with
                /// _corradeCancellationToken wherever a server operation must end on either signal.
                /// </summary>
                private CancellationTokenSource _serverCancellationTokenSource;
                private SslProtocols _sslProtocol;
                private X509Certificate2 _tcpCertificate;

                /// <summary>
                /// Builds the collections; the public constructor chains here so they exist before
                /// its StartStop call can use them.
                /// </summary>
                private TCPServer()
                {
                    _notifications =
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _utf8Encoding = new UTF8Encoding(false);
                    _messageQueue = new BufferBlock<TCPMessage>();
                    _clients = new ConcurrentDictionary<IntPtr, TCPClientBinding>();
                }

                /// <summary>
                /// The configuration handler is attached before the first StartStop, so later
                /// configuration edits restart or stop the server.
                /// </summary>
                public TCPServer(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
                                 CancellationToken token) : this()
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _corradeCancellationToken = token;
                    _configuration.PropertyChanged += Configuration_PropertyChanged;
                    StartStop(_configuration.Servers.TCPServer.Enable);
                }

                public event EventHandler<TCPClientConnectedEventArgs> ClientConnected;

                /// <summary>
                /// Unhooking first keeps a configuration change from restarting the server during
                /// teardown. Stop cancels the server token and stops the listener, which lets both
                /// loops end. The waits pass CancellationToken.None so they block until the loops
                /// have actually finished.
                /// </summary>
                public void Dispose()
                {
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;
                    Stop();
                    _serverCancellationTokenSource?.Cancel();
                    _processTCPClientsTask?.Wait(CancellationToken.None);
                    _processTCPClientsTask = null;
                    _processMessageQueueTask?.Wait(CancellationToken.None);
                    _processMessageQueueTask = null;
                }

                // handle server stop and start
                private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
                {
                    // Keeps the sender as the current configuration so later reads see the new
                    // values. Any property change goes through StartStop, so while Enable is true
                    // every change restarts the listener and drops the connected clients.
                    _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
                    StartStop(_configuration.Servers.TCPServer.Enable);
                }

                // handle incoming connections
                private async void OnClientConnected(object sender, TCPClientConnectedEventArgs e)
                {
                    // save this handle in case the socket dies on us
                    var tcpClientHandle = e.TCPClient.Client.Handle;
                    // Declared outside the try so the finally block can dispose whichever stream
                    // was built, plain or TLS.
                    Stream stream = null;
                    try
                    {
                        if (_insecure)
                        {
                            stream = e.TCPClient.GetStream();
                        }
                        else
                        {
                            // The TLS handshake uses the certificate and protocol chosen in Start,
                            // requests no client certificate and checks certificate revocation. A
                            // failed handshake throws into the catch below, and the finally block
                            // still removes the handle.
                            var sslStream = new SslStream(e.TCPClient.GetStream());
                            await sslStream.AuthenticateAsServerAsync(_tcpCertificate, false, _sslProtocol, true)
                                         .ConfigureAwait(false);
                            stream = sslStream;
                        }

                        // Compression here applies to the incoming direction only: the deflate
                        // wrapper decompresses what the client sends, while replies go out through
                        // the binding's base stream.
                        switch (_configuration.Servers.TCPServer.Compression)
                        {
                            case TCPCompression.Deflate:
                                // The decompressing stream stays open for the whole read loop and
                                // is disposed only after ProcessClientStream returns.
                                await using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                                {
                                    await ProcessClientStream(deflateStream, e).ConfigureAwait(false);
                                }
                                break;
                            default:
                                await ProcessClientStream(stream, e).ConfigureAwait(false);
                                break;
                        }

                        // Reached when the read loop hits end of stream or ProcessClientStream
                        // returned early on a rejected login, group or notification; either way
                        // the socket is closed here.
                        if (e.TCPClient is not null)
                            if (e.TCPClient.Client is not null)
                                e.TCPClient.Client.Close();
                    }
                    catch (Exception ex)
                    {
                        // Per-connection errors are logged and not rethrown, because nothing
                        // awaits this handler.
                        _log.Error(new LogMessage(Strings.TCP_processing_error, ex.Message), ex);
                    }
                    finally
                    {
                        if (stream is not null)
                            await stream.DisposeAsync();
                        // Removes the binding by the handle captured at entry, since the socket
                        // may already be closed when this runs.
                        _clients.TryRemove(tcpClientHandle, out _);
                    }
                }

                /// <summary>
                ///     Checks if Corrade has a notification of a particular type enabled.
                /// </summary>
                /// <param name="notification">the notification type to check</param>
                /// <returns>true if the notification is in the list of notifications</returns>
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
                ///     Broadcasts a packed notification message to all connected clients of a group that subscribe to the
                ///     specified notification type.
                /// </summary>
                /// <param name="type">the notification type</param>
                /// <param name="message">the message</param>
                /// <param name="cfgGroup">notifications group or null</param>
                public async Task BroadcastTCPNotification(string type, string message, Group cfgGroup)
                {
                    // skip message queueing if there are no clients
                    if (_clients.IsEmpty)
                        return;

                    // The linked token makes SendAsync give up if either the server or Corrade is
                    // cancelled. A default BufferBlock is unbounded, so the send normally
                    // completes at once.
                    using var combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_serverCancellationTokenSource.Token,
                                                                         _corradeCancellationToken);

                    // The notification is only queued here. ProcessMessageQueue later picks the
                    // recipients by subscribed type and group.
                    await _messageQueue.SendAsync(new TCPNotification
                    {
                        Type = type,
                        Message = message,
                        Group = cfgGroup
                    }, combinedCancellationTokenSource.Token).ConfigureAwait(false);
                }

                /// <summary>
                /// Accept loop. It runs from Start until the server token or
                /// _corradeCancellationToken is cancelled, or until the listener is stopped.
                /// </summary>
                private async Task ProcessTCPClients(params CancellationToken[] cancellationTokens)
                {
                    try
                    {
                        // Linking the server token with _corradeCancellationToken gives one token
                        // that ends the loop when either source is cancelled.
                        using var combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens);
            var cancellationToken = combinedCancellationTokenSource.Token;
                        do
                        {
                            // The token only keeps the delegate from starting. A pending accept is
                            // ended by Stop calling _listener.Stop, which surfaces as one of the
                            // exceptions caught below.
                            var client =
                                await Task.Run(() => _listener.AcceptTcpClientAsync(), cancellationToken)
                                         .ConfigureAwait(false);
                            // The event is raised without awaiting, and OnClientConnected is async
                            // void, so the loop goes back to accepting while earlier clients are
                            // still served.
                            ClientConnected?.Invoke(this, new TCPClientConnectedEventArgs(client));
                            // wait indefinetly on processing or cancellation requested
                        } while (!cancellationToken.IsCancellationRequested);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                    {
                        /* cancelled */
                    }
                    catch (SocketException ex)
                    {
                        // the I/O operation has been aborted
                        if (ex.ErrorCode == 995)
                            _log.Warn(new LogMessage(Strings.TCP_processing_error, ex.Message));
                    }
                    catch (Exception ex)
                    {
                        // Any other error ends the loop, and no more clients are accepted until
                        // the next Start.
                        _log.Error(new LogMessage(Strings.TCP_processing_error, ex.Message), ex);
                    }
                }

                /// <summary>
                ///     Async start/stop
                /// </summary>
                /// <param name="start">true or false</param>
                private void StartStop(bool start)
                {
                    // Stopping before starting means a re-enable, or any configuration change
                    // while enabled, first tears down the old listener and clients. A failing
                    // Start is logged and leaves the server stopped.
                    if (start)
                    {
                        try
                        {
                            Stop();
                            Start();
                        }
                        catch (Exception ex)
                        {
                            _log.Error(new LogMessage(Strings.Could_not_start_TCP_server, ex.Message), ex);
                        }
                    }
                    else
                        Stop();
                }

                /// <summary>
                /// Sends a command result to every bound client of the issuing group, matched
                /// case-insensitively, not only to the connection that sent the command. Clients
                /// whose send throws are dropped, and the global notification set is then rebuilt.
                /// </summary>
                private async Task SendTCPCommandCallback(TCPCommandCallback message)
                {
                    // Failed clients are collected during the loop and removed afterwards, so the
                    // dictionary is not changed while it is being enumerated.
                    var badClients = new ConcurrentBag<TcpClient>();
                    foreach (var client in _clients.Values.Where(client =>
                                 string.Equals(client.Group, message.Group,
                                     StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            // The compression mode is read at send time, so it follows the current
                            // configuration.
                            switch (_configuration.Servers.TCPServer.Compression)
                            {
                                case TCPCompression.Deflate:
                                    await SendMessageCompressed(client.Stream, message.Message).ConfigureAwait(false);
                                    break;
                                default:
                                    await SendMessage(client.Stream, message.Message).ConfigureAwait(false);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Client failed, so let's remove it.
                            if (client is not null && client.TCPClient is not null)
                            {
                                          (client.TCPClient as IDisposable)?.Dispose();
                                badClients.Add(client.TCPClient);
                            }

                            _log.Error(new LogMessage(Strings.TCP_processing_error, ex.Message), ex);
                        }
                    }

                    // Remove bad clients.
                    foreach (var client in badClients)
                        _clients.TryRemove(client.Client.Handle, out _);

                    // Rebuild notifications.
                    var notifications = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Recomputing the union from the remaining bindings drops notification types
                    // that only the removed clients had subscribed to, so HaveNotification stops
                    // reporting them.
                    foreach (var client in _clients.Values)
                    {
                        if (client is null)
                            continue;
                        if (client.Notifications is null)
                            continue;
                        notifications.UnionWith(client.Notifications);
                    }

                    // Clear and refill happen under the lock, so HaveNotification never sees the
                    // set half-built.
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

                /// <summary>
                /// Encodes the message plus the writer's line terminator into memory, then copies
                /// it to the client in one pass. For example, "ok" becomes the bytes o, k and the
                /// newline, with no byte order mark.
                /// </summary>
                private async Task SendMessage(Stream clientStream, string message)
                {
                    await using var memoryStream = new MemoryStream();
                    await using var sw = new StreamWriter(memoryStream, _utf8Encoding, bufferSize: 1024, leaveOpen: true);
                    await sw.WriteLineAsync(message).ConfigureAwait(false);
                    await sw.FlushAsync().ConfigureAwait(false);
                    // Rewinding is needed after the write leaves the position at the end; without
                    // it CopyToAsync would copy nothing.
                    memoryStream.Position = 0;
                    // Only _corradeCancellationToken bounds the copy; the server token is not
                    // passed here.
                    await memoryStream.CopyToAsync(clientStream, _corradeCancellationToken).ConfigureAwait(false);
                }

                /// <summary>
                /// Each call wraps the client stream in a new DeflateStream, so every message is
                /// its own complete deflate stream, finished when that stream is disposed as the
                /// method returns. leaveOpen keeps the client connection open afterwards.
                /// </summary>
                private async Task SendMessageCompressed(Stream clientStream, string message)
                {
                    await using var deflateStream = new DeflateStream(clientStream, CompressionLevel.Optimal, leaveOpen: true);
                    await using var memoryStream = new MemoryStream();
                    await using var sw = new StreamWriter(memoryStream, _utf8Encoding, bufferSize: 1024, leaveOpen: true);
                    await sw.WriteLineAsync(message).ConfigureAwait(false);
                    await sw.FlushAsync().ConfigureAwait(false);
                    memoryStream.Position = 0;
                    await memoryStream.CopyToAsync(deflateStream, _corradeCancellationToken).ConfigureAwait(false);
                }

                /// <summary>
                /// Delivers a queued notification to clients subscribed to its type, using the same
                /// failure handling and rebuild as command callbacks.
                /// </summary>
                private async Task SendTCPNotification(TCPNotification message)
                {
                    var badClients = new ConcurrentBag<TcpClient>();
                    // Contains uses the binding's case-insensitive comparer from
                    // ProcessClientStream, so type "Alert" matches a subscription to "alert".
                    foreach (var client in _clients.Values.Where(messages => messages.Notifications.Contains(message.Type)))
                    {
                        // Only for the exact type "group" with a group given are recipients
                        // limited to that group, compared ordinally. For example, Group.Name "A"
                        // reaches clients bound as "A" but not "a". Other types go to every
                        // subscriber regardless of group.
                        if (string.Equals(message.Type, "group", StringComparison.Ordinal)
                            && message.Group is not null
                            && !string.Equals(client.Group, message.Group.Name, StringComparison.Ordinal))

                            continue;
                        try
                        {
                            switch (_configuration.Servers.TCPServer.Compression)
                            {
                                case TCPCompression.Deflate:
                                    await SendMessageCompressed(client.Stream, message.Message).ConfigureAwait(false);
                                    break;
                                default:
                                    await SendMessage(client.Stream, message.Message).ConfigureAwait(false);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Client failed, so let's remove it.
                            if (client is not null && client.TCPClient is not null)
                            {
                                          (client.TCPClient as IDisposable)?.Dispose();
                                badClients.Add(client.TCPClient);
                            }

                            _log.Error(new LogMessage(Strings.TCP_processing_error, ex.Message), ex);
                        }
                    }

                    // Remove bad clients.
                    foreach (var client in badClients)
                        _clients.TryRemove(client.Client.Handle, out _);

                    // Rebuild notifications.
                    var notifications = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var client in _clients.Values)
                    {
                        if (client is null)
                            continue;
                        if (client.Notifications is null)
                            continue;
                        notifications.UnionWith(client.Notifications);
                    }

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

                /// <summary>
                /// Loads the certificate, parses the address, attaches the connection handler,
                /// starts the listener and launches the accept and queue loops.
                /// </summary>
                private void Start()
                {
                    // Define default insecure mode.
                    _insecure = false;

                    // A certificate that cannot be loaded switches the server to insecure mode
                    // instead of aborting the start.
                    try
                    {
                        _tcpCertificate =
                            new X509Certificate2(_configuration.Servers.TCPServer.TCPCertificate.Path,
                                _configuration.Servers.TCPServer.TCPCertificate.Password);

                        // The configured protocol name is parsed as an SslProtocols value and
                        // falls back to Tls12 when it does not parse.
                        if (!Enum.TryParse(_configuration.Servers.TCPServer.TCPCertificate.Protocol, out _sslProtocol))
                            _sslProtocol = SslProtocols.Tls12;
                    }
                    catch (Exception ex)
                    {
                        _log.Warn(new LogMessage(Strings.Could_not_load_TCP_server_certificate, ex.Message, Strings.Server_running_in_insecure_mode));
                        _insecure = true;
                    }

                    // An unparsable address returns before the handler is attached and before a
                    // listener is started, so the server stays down.
                    if (!IPAddress.TryParse(_configuration.Servers.TCPServer.IPAddress, out var ipAddress))
                    {
                        _log.Error(new LogMessage(Strings.Could_not_parse_IP_address, _configuration.Servers.TCPServer.IPAddress));
                        return;
                    }

                    // Attached here and detached in Stop, so repeated restarts do not stack
                    // handlers.
                    ClientConnected += OnClientConnected;
                    _listener = new TcpListener(ipAddress, _configuration.Servers.TCPServer.Port);
                    _listener.Start();
                    // A new source is needed because Stop cancelled the previous one.
                    _serverCancellationTokenSource = new CancellationTokenSource();
                    // Neither task is awaited here; they run until cancellation, and Dispose waits
                    // for them.
                    _processTCPClientsTask = ProcessTCPClients(_serverCancellationTokenSource.Token, _corradeCancellationToken);
                    // The same _messageQueue survives restarts, so items queued while the server
                    // was stopped stay in it until a later queue loop receives them.
                    _processMessageQueueTask = ProcessMessageQueue(_messageQueue, _serverCancellationTokenSource.Token,
                        _corradeCancellationToken);
                    _log.Info(new LogMessage(Strings.TCP_server_started, _configuration.Servers.TCPServer.IPAddress,
                        _configuration.Servers.TCPServer.Port));
                }

                /// <summary>
                /// Single consumer of the queue, so sends happen one message at a time and two
                /// queued messages never interleave on a client stream.
                /// </summary>
                private async Task ProcessMessageQueue(ISourceBlock<TCPMessage> messageQueue, params CancellationToken[] cancellationTokens)
                {
                    try
                    {
                        using var combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens);
            var cancellationToken = combinedCancellationTokenSource.Token;
                        do
                        {
                            // Messages of any other TCPMessage type are received and dropped.
                            switch (await messageQueue.ReceiveAsync(cancellationToken).ConfigureAwait(false))
                            {
                                case TCPCommandCallback cc:
                                    await SendTCPCommandCallback(cc).ConfigureAwait(false);
                                    break;
                                case TCPNotification n:
                                    await SendTCPNotification(n).ConfigureAwait(false);
                                    break;
                            }
                            // wait indefinetly on new commands or cancellation requested
                        } while (!cancellationToken.IsCancellationRequested);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                    {
                        /* cancelled */
                    }
                    catch (Exception ex)
                    {
                        _log.Error(new LogMessage(Strings.TCP_notification_and_callback_thread_failure, ex.Message), ex);
                    }
                }

                /// <summary>
                /// The first line must carry group and password, plus an optional type list of
                /// notifications. Only after authentication and the notification checks is the
                /// client bound, and the remaining lines are handled as commands.
                /// </summary>
                private async Task ProcessClientStream(Stream stream, TCPClientConnectedEventArgs e)
                {
                    // leaveOpen keeps disposing the reader from closing the stream, which
                    // OnClientConnected owns and disposes.
                    using var reader = new StreamReader(stream, _utf8Encoding, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);

                    // A null line (the connection closed first) or an empty line ends processing
                    // without a binding.
                    var firstCommand = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (string.IsNullOrEmpty(firstCommand))
                        return;

                    using var scriptArguments = new ScriptInput(_corrade, _configuration);
                    // An unparsable line or a missing group or password closes the connection at
                    // once.
                    if (!scriptArguments.Process(firstCommand) ||
                        !scriptArguments.GetAs("group", out string group) ||
                        !scriptArguments.GetAs("password", out string password))
                    {
                        e.TCPClient.Close();
                        return;
                    }

                    // The server token lets Stop abort an authentication still in progress.
                    if (!await _corrade.Authentication.Authenticate(password, group,
                            _serverCancellationTokenSource.Token).ConfigureAwait(false))
                    {
                        _log.Warn(new LogMessage(Strings.TCP_authentication_failed, e.TCPClient.Client.RemoteEndPoint));
                        e.TCPClient.Close();
                        return;
                    }

                    _log.Info(new LogMessage(Strings.TCP_authentication_succeded, e.TCPClient.Client.RemoteEndPoint));

                    // Without a type key the set is empty, so the client is bound but only
                    // receives its group's command callbacks.
                    if (!scriptArguments.GetAs("type", out CSV commandNotifications))
                        commandNotifications = new CSV();

                    // Duplicate types collapse case-insensitively, for example "alert,Alert"
                    // becomes one entry.
                    var notifications = new HashSet<string>(commandNotifications, StringComparer.OrdinalIgnoreCase);

                    // An unknown group returns without binding, even after authentication
                    // succeeded.
                    if (!_configuration.Groups.TryGet(group, out var cfgGroup))
                        return;
                    // Every requested type must be allowed for the group, and one disallowed type
                    // rejects the whole subscription. For example, type=alert,message with only
                    // alert allowed logs an error and returns unbound.
                    foreach (var commandNotification in notifications)
                    {
                        if (!cfgGroup.Notifications.Contains(commandNotification))
                        {
                            _log.Error(new LogMessage(
                                           Strings.Group_attempted_to_bind_to_unallowed_notification, cfgGroup.Name,
                                           commandNotification));
                            return;
                        }
                    }

                    _log.Info(new LogMessage(Strings.Notification_subscription, "TCP", e.TCPClient.Client.RemoteEndPoint,
                                             notifications));

                    // The outgoing stream is the base stream under any decompressor, so
                    // SendMessageCompressed adds its own deflate layer; with TLS this is the
                    // SslStream.
                    var tcpClientBinding = new TCPClientBinding
                    {
                        Group = group,
                        Notifications = notifications,
                        Stream = stream is DeflateStream deflateStream ? deflateStream.BaseStream : stream,
                        TCPClient = e.TCPClient
                    };
                    // TryAdd returns false and stores nothing if the handle is already present.
                    _clients.TryAdd(e.TCPClient.Client.Handle, tcpClientBinding);

                    // Add notifications to global notifications table.
                    _notificationsLock.Wait();
                    try
                    {
                        _notifications.UnionWith(notifications);
                    }
                    finally
                    {
                        _notificationsLock.Release();
                    }

                    // Stays here until the client disconnects; OnClientConnected then removes the
                    // binding.
                    await ProcessClientCommands(tcpClientBinding, reader).ConfigureAwait(false);
                }

                /// <summary>
                /// Reads command lines until end of stream, runs each command and queues its result
                /// for the client's group.
                /// </summary>
                private async Task ProcessClientCommands(TCPClientBinding tcpClientBinding, TextReader streamReader)
                {
                    string line;
                    // A null line means end of stream; blank lines are skipped.
                    while ((line = await streamReader.ReadLineAsync().ConfigureAwait(false)) is not null)
                    {
                        if (string.IsNullOrEmpty(line))
                            continue;

                        // The password value is masked before logging:
                        // "group=g&password=secret&command=x" is logged as
                        // "group=g&password=***&command=x".
                        _log.Info(new LogMessage(Strings.Received_TCP_message,
                            Regex.Replace(line, "(password=)[^&]*", "$1***", RegexOptions.IgnoreCase)));

                        using var scriptInput = new ScriptInput(_corrade, _configuration);
                        // Lines that do not parse or have no command key are skipped without any
                        // reply.
                        if (!scriptInput.Process(line) || !scriptInput.ContainsKey("command"))
                            continue;

                        _log.Info(new LogMessage(Strings.TCP_received_command));

                        // A null result sends no reply.
                        var result = await _corrade.CommandAssemblies.Execute(scriptInput).ConfigureAwait(false);
                        if (result is null) continue;
                        using var combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_serverCancellationTokenSource.Token,
                                                                             _corradeCancellationToken);

                        using var scriptOutput = new ScriptOutput(_configuration);
                        var message = scriptOutput.Process(result);

                        // The callback carries the group, so ProcessMessageQueue sends it to every
                        // client of that group.
                        await _messageQueue.SendAsync(new TCPCommandCallback
                        {
                            Group = tcpClientBinding.Group,
                            Message = message
                        }, combinedCancellationTokenSource.Token).ConfigureAwait(false);
                    }
                }

                /// <summary>
                /// The null-conditional calls let Stop run before any Start has created a token
                /// source or listener, as happens when the constructor runs with the server
                /// disabled.
                /// </summary>
                private void Stop()
                {
                    // Detaching the handler keeps any client still being accepted from being
                    // served while the server is down.
                    ClientConnected -= OnClientConnected;

                    // Cancel all server tasks.
                    _serverCancellationTokenSource?.Cancel();

                    // Close clients.
                    foreach (var client in _clients.Values.Select(client => client.TCPClient))
                        client?.Close();

                    // Bindings are cleared after their sockets are closed; later TryRemove calls
                    // from the connection handlers then find nothing to remove.
                    _clients?.Clear();

                    _notificationsLock.Wait();
                    try
                    {
                        _notifications.Clear();
                    }
                    finally
                    {
                        _notificationsLock.Release();
                    }

                    // Stopping the listener ends the pending accept in ProcessTCPClients.
                    _listener?.Stop();
                    _log.Info(new LogMessage(Strings.TCP_server_stopped, _configuration.Servers.TCPServer.IPAddress,
                        _configuration.Servers.TCPServer.Port));
                }
            }
        }
    }
}
