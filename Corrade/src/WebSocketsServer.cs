/*
 * Runs a WebSocket listener that lets configured groups authenticate, subscribe to notification
 * types and send commands. The constructor starts or stops the listener according to the
 * configuration, and each configuration change runs StartStop again, one at a time under
 * _startStopLock. Start loads a certificate, falling back to plain connections, and starts
 * AcceptWebSocketsAsync, which vets each connection in ProcessClientConnection, adds accepted
 * bindings to _clients and starts ProcessClientBinding to read that client's messages. Broadcast
 * pushes a notification to subscribed clients, and ProcessClientStream runs received commands and
 * writes the result back. All socket writes share _webSocketWriteLock, and _notifications holds
 * the union of every bound client's subscriptions for HaveNotification.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using vtortola.WebSockets;
using vtortola.WebSockets.Deflate;
using vtortola.WebSockets.Rfc6455;
using vtortola.WebSockets.Transports.Tcp;
using Boolean = CorradeConfiguration.Boolean;

namespace Corrade
{
    namespace Servers
    {
        namespace WebSockets
        {
            public class WebSocketsServer : IDisposable
            {
                /// <summary>
                /// Used for authenticating connecting groups and for executing received commands.
                /// </summary>
                private readonly Corrade _corrade;
                /// <summary>
                /// Token from the host; it is linked with the server's own token so that either one
                /// cancels reads, writes and the accept loop.
                /// </summary>
                private readonly CancellationToken _corradeCancellationToken;
                private readonly Log _log;
                /// <summary>
                /// Union of the notification types subscribed by currently bound clients, compared
                /// case-insensitively; guarded by _notificationsLock and rebuilt whenever a client
                /// is removed.
                /// </summary>
                private readonly HashSet<string> _notifications;
                private readonly SemaphoreSlim _notificationsLock;
                /// <summary>
                /// Allows at most one StartStop from configuration changes at a time.
                /// </summary>
                private readonly SemaphoreSlim _startStopLock = new SemaphoreSlim(1, 1);
                /// <summary>
                /// UTF-8 without a byte order mark, used both to encode outgoing compressed
                /// messages and to decode incoming ones.
                /// </summary>
                private readonly UTF8Encoding _utf8Encoding;
                /// <summary>
                /// A single lock shared by every client, so only one write happens at a time across
                /// all sockets, whether from Broadcast or from a command reply.
                /// </summary>
                private readonly SemaphoreSlim _webSocketWriteLock;

                /// <summary>
                /// Never has items removed in place; Stop and ProcessClientBinding instead swap in
                /// a new bag with Interlocked.Exchange, because a ConcurrentBag cannot remove a
                /// specific item.
                /// </summary>
                private ConcurrentBag<WebSocketsBinding> _clients =
                    new ConcurrentBag<WebSocketsBinding>();

                /// <summary>
                /// Replaced by the sender of each configuration change, so later reads see the
                /// newest settings.
                /// </summary>
                private CorradeConfiguration.CorradeConfiguration _configuration;
                private bool _disposing;
                /// <summary>
                /// Set by Start when the certificate cannot be read; it decides whether TLS is
                /// registered on the listener.
                /// </summary>
                private bool _insecure;
                /// <summary>
                /// Recreated by each Start and cancelled by Stop and Dispose, which ends the accept
                /// loop and every client reader tied to that run.
                /// </summary>
                private CancellationTokenSource _serverCancellationTokenSource;
                private Task _webSocketsListeningTask;

                /// <summary>
                /// Null while the server is stopped; Stop disposes it and sets it back to null.
                /// </summary>
                private WebSocketListener _webSocketsServer;

                /// <summary>
                /// Creates the locks and collections that outlive restarts; the public constructor
                /// chains here first so they exist before StartStop runs.
                /// </summary>
                private WebSocketsServer()
                {
                    _notificationsLock = new SemaphoreSlim(1, 1);
                    _webSocketWriteLock = new SemaphoreSlim(1, 1);
                    _notifications = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _utf8Encoding = new UTF8Encoding(false);
                }

                public WebSocketsServer(Corrade corrade,
                    CorradeConfiguration.CorradeConfiguration configuration, Log log,
                    CancellationToken cancellationToken) :
                    this()
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _corradeCancellationToken = cancellationToken;
                    // The returned task is not awaited, so the constructor returns while the
                    // listener may still be starting; failures are logged inside StartStop.
                    StartStop(_configuration.Servers.WebSocketsServer.Enable);
                    _configuration.PropertyChanged += Configuration_PropertyChanged;
                }

                /// <summary>
                /// The _disposing flag makes a second Dispose return at once.
                /// </summary>
                public void Dispose()
                {
                    if (_disposing)
                        return;

                    _disposing = true;

                    // Unsubscribing before stopping keeps a late configuration change from
                    // starting the server again after disposal.
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;

                    _serverCancellationTokenSource?.Cancel();

                    // Blocks the calling thread until Stop has shut the listener down and cleared
                    // clients and subscriptions.
                    Stop().Wait();
                }

                /// <summary>
                /// The event's sender is taken as the new configuration, so the rest of the class
                /// reads settings from it from now on.
                /// </summary>
                private async void Configuration_PropertyChanged(object sender,
                    PropertyChangedEventArgs e)
                {
                    _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
                    // one restart at a time: an edit raises a change for every setting it changed
                    await _startStopLock.WaitAsync();
                    try
                    {
                        await StartStop(_configuration.Servers.WebSocketsServer.Enable);
                    }
                    finally
                    {
                        _startStopLock.Release();
                    }
                }

                public bool HaveNotification(string notification)
                {
                    // Waits synchronously; the answer is true when any currently bound client
                    // subscribed to the type, ignoring case.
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
                /// Sends a notification of the given type to each bound client whose subscriptions
                /// contain that type. A client with no subscriptions is skipped, and for the type
                /// "group" with a non-null cfgGroup only clients bound to that group name get it.
                /// With compression on, the message is deflated once and the same bytes go to every
                /// client as a binary message; otherwise it is sent as text.
                /// </summary>
                public async Task Broadcast(string type, string message, Group cfgGroup)
                {
                    // Nothing is sent while the server is disabled.
                    switch (_configuration.Servers.WebSocketsServer.Enable)
                    {
                        case Boolean.False:
                            return;
                    }

                    switch (_configuration.Servers.WebSocketsServer.Compression)
                    {
                        case Boolean.True:
                            try
                            {
                                var bytes = _utf8Encoding.GetBytes(message);
                                // Linking the server token with the host token lets either a Stop
                                // or a host shutdown cancel the broadcast.
                                using var combinedCancellationTokenSource =
                                    CancellationTokenSource.CreateLinkedTokenSource(
                                        _serverCancellationTokenSource.Token,
                                        _corradeCancellationToken);
                                var cancellationToken = combinedCancellationTokenSource.Token;
                                await using var memoryStream = new MemoryStream();
                                await using var deflateStream =
                                    new DeflateStream(memoryStream,
                                        CompressionLevel.Optimal);
                                await deflateStream.WriteAsync(bytes.AsMemory(0, bytes.Length),
                                    cancellationToken);
                                // Flushing pushes the deflated bytes into memoryStream so they can
                                // be copied out before the streams are disposed.
                                await deflateStream.FlushAsync(combinedCancellationTokenSource
                                    .Token);
                                memoryStream.Position = 0;
                                // ToArray copies the whole buffer no matter what Position is.
                                var compressedBytes = memoryStream.ToArray();
                                foreach (var client in _clients)
                                {
                                    switch (client.Notifications)
                                    {
                                        case null:
                                            continue;
                                    }

                                    // The client's set was built with a case-insensitive comparer,
                                    // so "Group" matches a subscription to "group".
                                    if (!client.Notifications.Contains(type))
                                        continue;

                                    // Only the type "group" is restricted by group: with type
                                    // "group", cfgGroup.Name "A" and a client bound to "B", the
                                    // client is skipped; for any other type, or with a null
                                    // cfgGroup, the group is not checked.
                                    if (string.Equals(type, "group", StringComparison.Ordinal) &&
                                        cfgGroup != null &&
                                        !string.Equals(client.Group, cfgGroup.Name,
                                            StringComparison.Ordinal))
                                        continue;

                                    // A client that fails is logged and skipped, so the rest
                                    // still get the notification.
                                    try
                                    {
                                        // A new message writer is created for every client and
                                        // every message, and the await using disposes it after the
                                        // write.
                                        var webSocketMessageWriter =
                                            client.WebSocket.CreateMessageWriter(
                                                WebSocketMessageType.Binary);
                                        await using (webSocketMessageWriter)
                                        {
                                            // The lock is taken after the writer exists and
                                            // released in finally, so a failed write never leaves
                                            // other writers blocked.
                                            await _webSocketWriteLock.WaitAsync(
                                                cancellationToken);
                                            try
                                            {
                                                await webSocketMessageWriter.WriteAsync(
                                                    compressedBytes.AsMemory(0, compressedBytes.Length),
                                                    cancellationToken);
                                            }
                                            finally
                                            {
                                                _webSocketWriteLock.Release();
                                            }
                                        }
                                    }
                                    catch (Exception ex) when (ex is not OperationCanceledException)
                                    {
                                        // The filter lets cancellation pass to the outer handler,
                                        // which logs it once and ends the broadcast for all
                                        // remaining clients.
                                        _log.Info(new LogMessage(new object[]
                                        {
                                            Strings.Could_not_deliver_websockets_message,
                                            ex.Message
                                        }));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catches failures outside the per-client handler, such as
                                // deflating the message or a cancelled lock wait, and logs them
                                // instead of throwing to the caller.
                                _log.Info(new LogMessage(new object[]
                                {
                                    Strings.Could_not_deliver_websockets_message,
                                    ex.Message
                                }));
                            }
                            return;
                        // Without compression each client gets the original string as a text
                        // message.
                        default:
                            try
                            {
                                using var combinedCancellationTokenSource =
                                    CancellationTokenSource.CreateLinkedTokenSource(
                                        _serverCancellationTokenSource.Token,
                                        _corradeCancellationToken);
                                var cancellationToken = combinedCancellationTokenSource.Token;
                                foreach (var client in _clients)
                                {
                                    switch (client.Notifications)
                                    {
                                        case null:
                                            continue;
                                    }

                                    if (!client.Notifications.Contains(type))
                                        continue;

                                    if (string.Equals(type, "group", StringComparison.Ordinal) &&
                                        cfgGroup != null &&
                                        !string.Equals(client.Group, cfgGroup.Name,
                                            StringComparison.Ordinal))
                                        continue;

                                    // The wait happens before the try, so a cancelled wait throws
                                    // to the outer handler without releasing a lock it never took.
                                    await _webSocketWriteLock.WaitAsync(cancellationToken);
                                    try
                                    {
                                        await client.WebSocket.WriteStringAsync(message,
                                            cancellationToken);
                                    }
                                    // A client that fails is logged and skipped, so the rest
                                    // still get the notification.
                                    catch (Exception ex) when (ex is not OperationCanceledException)
                                    {
                                        _log.Info(new LogMessage(new object[]
                                        {
                                            Strings.Could_not_deliver_websockets_message,
                                            ex.Message
                                        }));
                                    }
                                    finally
                                    {
                                        _webSocketWriteLock.Release();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Info(new LogMessage(new object[]
                                {
                                    Strings.Could_not_deliver_websockets_message,
                                    ex.Message
                                }));
                            }
                            break;
                    }
                }

                /// <summary>
                /// A true setting always stops first and then starts, so an already running server
                /// restarts with the current configuration; any other value only stops it.
                /// </summary>
                private async Task StartStop(Boolean start)
                {
                    switch (start)
                    {
                        case Boolean.True:
                            try
                            {
                                // ContinueWith runs Start after Stop ends, and Unwrap makes the
                                // await wait for Start itself, so Start's exceptions reach the
                                // catch below. If the host token is already cancelled, the
                                // continuation is cancelled, Start never runs and the resulting
                                // cancellation is logged here.
                                await Stop()
                                    .ContinueWith(task => Start(), _corradeCancellationToken).Unwrap();
                            }
                            catch (Exception ex)
                            {
                                // A failed start is logged and not rethrown, so the configuration
                                // handler and constructor keep going.
                                _log.Error(new LogMessage(new object[]
                                {
                                    Strings.Could_not_start_WebSockets_server,
                                    ex.Message
                                }), ex);
                            }
                            break;
                        default:
                            await Stop();
                            break;
                    }
                }

                private async Task Start()
                {
                    // A fresh token source for this run, so cancelling the previous run's source
                    // has no effect on the new listener.
                    _serverCancellationTokenSource = new CancellationTokenSource();

                    byte[] certificateBytes = null;
                    // Reset on every start so a certificate that loads now brings TLS back after
                    // an earlier insecure run.
                    _insecure = false;

                    try
                    {
                        using var combinedCancellationTokenSource =
                            CancellationTokenSource.CreateLinkedTokenSource(
                                _serverCancellationTokenSource.Token, _corradeCancellationToken);
                        // FileShare.ReadWrite lets the file be opened while another process holds
                        // it open for writing.
                        await using (var fileStream = new FileStream(
                            _configuration.Servers.WebSocketsServer.WebSocketsCertificate.Path,
                            FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            // The buffer is sized to the file length and filled by a single
                            // ReadAsync call.
                            var readBytes = new byte[fileStream.Length];
                            await fileStream.ReadAsync(
                                readBytes.AsMemory(0, (int) fileStream.Length),
                                combinedCancellationTokenSource.Token);
                            certificateBytes = readBytes;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure here, such as a missing path, is logged as a warning and the
                        // server still starts without TLS instead of failing.
                        _log.Warn(new LogMessage(new object[]
                        {
                            Strings.Could_not_load_WebSockets_server_certificate, ex.Message,
                            Strings.Server_running_in_insecure_mode
                        }));
                        _insecure = true;
                    }

                    // Offers the "text" subprotocol, gives pings and handshakes 5 seconds each,
                    // uses manual ping mode, and allows 16 handshakes at once with up to 256
                    // waiting. The buffer manager arguments work out to 2^13 * 100 = 819,200 and
                    // 2^13 = 8,192.
                    var webSocketListenerOptions = new WebSocketListenerOptions
                    {
                        SubProtocols = new[] {"text"},
                        PingTimeout = TimeSpan.FromSeconds(5),
                        NegotiationTimeout = TimeSpan.FromSeconds(5),
                        PingMode = PingMode.Manual,
                        ParallelNegotiations = 16,
                        NegotiationQueueCapacity = 256,
                        BufferManager =
                            BufferManager.CreateBufferManager(
                                (long) Math.Pow(2, 13) * 100, (int) Math.Pow(2, 13))
                    };

                    // Enable per-message deflate.
                    webSocketListenerOptions.Standards.RegisterRfc6455(factory =>
                    {
                        factory.MessageExtensions.RegisterDeflateCompression();
                    });

                    // Increase the size of receive and send buffers.
                    webSocketListenerOptions.Transports.ConfigureTcp(tcp =>
                    {
                        // 2^13 gives 8,192-byte socket buffers in each direction.
                        tcp.ReceiveBufferSize = (int) Math.Pow(2, 13);
                        tcp.SendBufferSize = (int) Math.Pow(2, 13);
                    });

                    // Enable TLS support.
                    switch (_insecure)
                    {
                        // TLS is registered only when the certificate bytes were read; it is
                        // limited to TLS 1.2.
                        case false:
                            switch (
                                string.IsNullOrEmpty(_configuration.Servers.WebSocketsServer
                                    .WebSocketsCertificate.Password))
                            {
                                // An empty or null password loads the certificate with no
                                // password; otherwise the configured password is used to open it.
                                case true:
                                    webSocketListenerOptions.ConnectionExtensions
                                        .RegisterSecureConnection(
                                            new X509Certificate2(certificateBytes), null,
                                            SslProtocols.Tls12);
                                    break;
                                default:
                                    webSocketListenerOptions.ConnectionExtensions
                                        .RegisterSecureConnection(
                                            new X509Certificate2(certificateBytes,
                                                _configuration.Servers.WebSocketsServer
                                                    .WebSocketsCertificate.Password), null,
                                            SslProtocols.Tls12);
                                    break;
                            }
                            break;
                    }

                    // The listening address, port and scheme all come from the configured URL.
                    _webSocketsServer = new WebSocketListener(
                        new[] {new Uri(_configuration.Servers.WebSocketsServer.URL)},
                        webSocketListenerOptions);
                    await _webSocketsServer.StartAsync();
                    // The accept loop is started without awaiting it, so Start finishes once the
                    // listener is running; the loop receives both this run's token and the host
                    // token.
                    _webSocketsListeningTask = AcceptWebSocketsAsync(_webSocketsServer,
                        _serverCancellationTokenSource.Token, _corradeCancellationToken);
                    _log.Info(new LogMessage(new object[]
                    {
                        Strings.WebSockets_server_started,
                        _configuration.Servers.WebSocketsServer.URL
                    }));
                }

                /// <summary>
                /// Cancels the current run, stops and disposes the listener, then drops every
                /// client binding and clears the subscription union. It also works when nothing was
                /// ever started, since both the token source and the listener are checked for null.
                /// </summary>
                private async Task Stop()
                {
                    _serverCancellationTokenSource?.Cancel();

                    switch (_webSocketsServer)
                    {
                        case null:
                            break;
                        default:
                            // The listener is stopped before it is disposed and only then set to
                            // null, so a later Start creates a new one.
                            await _webSocketsServer.StopAsync();
                            _webSocketsServer?.Dispose();
                            _webSocketsServer = null;
                            break;
                    }

                    // The old bag is dropped without closing its sockets here; each reader's token
                    // is linked to the source cancelled above, and ProcessClientBinding disposes
                    // its socket in its finally block.
                    Interlocked.Exchange(ref _clients, new ConcurrentBag<WebSocketsBinding>());
                    _notificationsLock.Wait();
                    try
                    {
                        _notifications.Clear();
                    }
                    finally
                    {
                        _notificationsLock.Release();
                    }
                    _log.Info(new LogMessage(new object[]
                    {
                        Strings.WebSockets_server_stopped,
                        _configuration.Servers.WebSocketsServer.URL
                    }));
                }

                /// <summary>
                /// Accepts connections one at a time until any of the given tokens is cancelled. A
                /// null socket while not cancelled and the server is still started just loops
                /// again; otherwise the loop returns. Each connection is vetted before the next
                /// accept, so a slow authentication delays later clients.
                /// </summary>
                private async Task AcceptWebSocketsAsync(WebSocketListener server,
                    params CancellationToken[] cancellationTokens)
                {
                    try
                    {
                        using var combinedCancellationTokenSource =
                            CancellationTokenSource.CreateLinkedTokenSource(
                                cancellationTokens);
                        var cancellationToken = combinedCancellationTokenSource.Token;

                        do
                        {
                            var webSocket = await server.AcceptWebSocketAsync(cancellationToken);
                            switch (webSocket)
                            {
                                case null:
                                    switch (cancellationToken.IsCancellationRequested)
                                    {
                                        case false when server.IsStarted:
                                            continue;
                                        default:
                                            return;
                                    }
                            }

                            WebSocketsBinding webSocketBinding;
                            // Vetting receives only the server token, so it is cancelled by Stop
                            // but not directly by the host token.
                            switch (webSocketBinding =
                                    await ProcessClientConnection(webSocket,
                                        _serverCancellationTokenSource.Token))
                            {
                                case null:
                                    // A rejected connection is closed at once and never enters
                                    // _clients.
                                    await webSocket.CloseAsync();
                                    break;
                                default:
                                    _clients.Add(webSocketBinding);
                                    // The reader task is not awaited, so the loop can go straight
                                    // back to accepting.
                                    var webSocketProcessTask =
                                        ProcessClientBinding(webSocketBinding, cancellationToken);
                                    break;
                            }
                        } while (!cancellationToken.IsCancellationRequested);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException
                                               || ex is ObjectDisposedException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Cancellation and disposal during Stop end the loop silently in the
                        // handler above; any other error is logged and also ends accepting until
                        // the next Start.
                        _log.Error(new LogMessage(new object[]
                        {
                            Strings.WebSockets_processing_error, ex.Message
                        }), ex);
                    }
                }

                /// <summary>
                /// Turns a new connection into a binding or returns null to reject it. Checks run
                /// in order: the group must exist in the configuration, the password must
                /// authenticate for it, and every requested notification must be allowed for that
                /// group. A connection without a notification list is accepted with null
                /// Notifications, so it can send commands but receives no broadcasts.
                /// </summary>
                private async Task<WebSocketsBinding> ProcessClientConnection(WebSocket webSocket,
                    CancellationToken cancellationToken)
                {
                    /*
                     * WebSocketsClient:
                     * ws(s)://Host:PORT/GroupName/Password/NotificationsCSV+
                     */
                    var segments = webSocket.HttpRequest.RequestUri.OriginalString
                        .Split(new[] {'/'}, StringSplitOptions.None)
                        .Select(segment => segment.Replace("/", ""))
                        .Where(segment => !string.IsNullOrEmpty(segment))
                        .ToArray();

                    // Splitting on '/' and dropping empty pieces turns a path such as
                    // /MyGroup/pw/message,group into the segments MyGroup, pw and message,group,
                    // each then URL-decoded; a missing segment comes back as null, so a path with
                    // only a group gives a null password and no notifications.
                    var group = WebUtility.UrlDecode(segments.ElementAtOrDefault(0));
                    var password = WebUtility.UrlDecode(segments.ElementAtOrDefault(1));
                    var notificationsCsv = WebUtility.UrlDecode(segments.ElementAtOrDefault(2));

                    Group cfgGroup;
                    // An empty or unknown group is rejected before any authentication attempt.
                    if (string.IsNullOrEmpty(group) ||
                        !_configuration.Groups.TryGet(group, out cfgGroup))
                    {
                        _log.Warn(new LogMessage(new object[]
                            {Strings.WebSockets_connection_to_unknown_group}));
                        return null;
                    }

                    // Authenticates the decoded password against the group name exactly as given
                    // in the path.
                    var result = await _corrade.Authentication.Authenticate(password, group, cancellationToken);
                    switch (result)
                    {
                        case false:
                            _log.Warn(new LogMessage(new object[]
                            {
                                Strings.WebSockets_connection_authentication_failure
                            }));
                            return null;
                    }

                    _log.Info(new LogMessage(new object[]
                        {Strings.WebSockets_connection_authentication_succeeded}));

                    var binding = new WebSocketsBinding
                    {
                        Group = group,
                        WebSocket = webSocket
                    };

                    // Without a notification list the binding is returned here with Notifications
                    // left null.
                    switch (string.IsNullOrEmpty(notificationsCsv))
                    {
                        case true:
                            return binding;
                    }

                    var csv = new CSV(notificationsCsv);
                    // All or nothing: a single notification the group is not allowed to use
                    // rejects the whole connection, and the union is left unchanged.
                    foreach (var notification in csv)
                    {
                        switch (cfgGroup.Notifications.Contains(notification))
                        {
                            case false:
                                _log.Error(
                                    new LogMessage(new object[]
                                    {
                                        Strings
                                            .Group_attempted_to_bind_to_unallowed_notification,
                                        cfgGroup.Name, notification
                                    }), null);
                                return null;
                        }
                    }

                    _log.Info(new LogMessage(new object[]
                        {
                            Strings.Notification_subscription, @"WebSockets",
                            webSocket.RemoteEndpoint,
                            csv
                        })
                    );
                    // The client's own set ignores case, matching the comparer used by Broadcast's
                    // lookups.
                    binding.Notifications = new HashSet<string>(csv, StringComparer.OrdinalIgnoreCase);

                    _notificationsLock.Wait();
                    try
                    {
                        // Added to the shared union only after every requested type has passed the
                        // check above.
                        _notifications.UnionWith(csv);
                    }
                    finally
                    {
                        _notificationsLock.Release();
                    }

                    return binding;
                }

                /// <summary>
                /// Reads messages from one client until its socket is gone or disconnected, the
                /// client closes, the token is cancelled or an error occurs. Each message is
                /// buffered whole, inflated when compression is on, and passed to
                /// ProcessClientStream. The finally block removes the client from _clients,
                /// rebuilds the subscription union from those left, and disposes the socket.
                /// </summary>
                private async Task ProcessClientBinding(WebSocketsBinding webSocketBinding, CancellationToken cancellationToken)
                {
                    try
                    {
                        do
                        {
                            switch (webSocketBinding.WebSocket)
                            {
                                case null:
                                    return;
                            }

                            if (!webSocketBinding.WebSocket.IsConnected)
                            {
                                return;
                            }

                            try
                            {
                                // A null message stream is the signal that the client closed,
                                // handled just below.
                                await using var messageStream = await webSocketBinding.WebSocket.ReadMessageAsync(cancellationToken);
                                // the client closed: answer its close before letting go
                                if (messageStream == null)
                                {
                                    await webSocketBinding.WebSocket.CloseAsync();
                                    return;
                                }

                                await using var memoryStream = new MemoryStream();
                                await messageStream.CopyToAsync(memoryStream, cancellationToken);
                                memoryStream.Position = 0;

                                // Compression is read from the configuration when each message
                                // arrives, so the setting at that moment decides whether the
                                // payload is inflated.
                                switch (_configuration.Servers.WebSocketsServer.Compression)
                                {
                                    case Boolean.True:
                                        await using (var deflateStream = new DeflateStream(memoryStream, CompressionMode.Decompress))
                                        {
                                            await ProcessClientStream(deflateStream, webSocketBinding, cancellationToken);
                                        }
                                        break;
                                    default:
                                        await ProcessClientStream(memoryStream, webSocketBinding, cancellationToken);
                                        break;
                                }
                            }
                            catch (TaskCanceledException)
                            {
                                // Cancellation ends the reader quietly; the finally block still
                                // removes the client and disposes its socket.
                                return;
                            }
                            catch (Exception ex)
                            {
                                // Any other read, parse or command failure is logged as a warning
                                // and the connection is closed instead of being read further.
                                _log.Warn(new LogMessage(new object[]
                                    {
                                        Strings.An_error_occurred_while_reading_or_writing_messages,
                                        ex.Message
                                    })
                                );
                                await webSocketBinding.WebSocket.CloseAsync();
                                return;
                            }
                        } while (!cancellationToken.IsCancellationRequested);
                    }
                    finally
                    {
                        switch (webSocketBinding.WebSocket)
                        {
                            case null:
                                break;
                            default:
                                // Clients are matched by socket reference; the remaining ones are
                                // copied into a new bag that replaces _clients.
                                var clients =
                                    _clients.Where(client =>
                                        !ReferenceEquals(client.WebSocket,
                                            webSocketBinding.WebSocket)).ToArray();
                                Interlocked.Exchange(ref _clients,
                                    new ConcurrentBag<WebSocketsBinding>(clients));
                                // The union is rebuilt from the remaining clients, so a type stays
                                // while any other client still wants it: with A subscribed to
                                // message and group and B to message, B leaving leaves message and
                                // group, and A leaving then leaves message.
                                var notifications = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                foreach (var client in clients)
                                {
                                    if (client.Notifications == null)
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
                                // The socket is disposed only after the binding has left _clients,
                                // so later broadcasts no longer see it.
                                webSocketBinding.WebSocket.Dispose();
                                break;
                        }
                    }
                }

                /// <summary>
                /// Decodes one whole message as UTF-8 text and parses it with ScriptInput. Only
                /// when parsing succeeds and a "command" key is present is the command executed; a
                /// null result sends nothing back. A non-null result is serialized by ScriptOutput
                /// and written to this client as text.
                /// </summary>
                private async Task ProcessClientStream(Stream stream,
                    WebSocketsBinding webSocketBinding, CancellationToken cancellationToken)
                {
                    await using var memoryStream = new MemoryStream();
                    // The stream is copied in full first, so an inflated message is complete
                    // before it is decoded.
                    await stream.CopyToAsync(memoryStream, cancellationToken);
                    memoryStream.Position = 0;
                    var bytes = memoryStream.ToArray();

                    var data = _utf8Encoding.GetString(bytes);
                    _log.Info(new LogMessage(new object[]
                        {Strings.WebSockets_message_received}));

                    using var scriptInput = new ScriptInput(_corrade, _configuration);

                    switch (scriptInput.Process(data))
                    {
                        case true when scriptInput.ContainsKey("command"):

                            _log.Info(new LogMessage(new object[]
                                {Strings.WebSockets_received_command}));
                            var result =
                                await _corrade.CommandAssemblies.Execute(scriptInput);
                            switch (result)
                            {
                                case null:
                                    break;
                                default:
                                    using (var scriptOutput = new ScriptOutput(_configuration))
                                    {
                                        var payload = scriptOutput.Process(result);
                                        // Replies share the write lock with Broadcast, so a
                                        // command reply and a notification never write at the same
                                        // moment.
                                        await _webSocketWriteLock.WaitAsync(
                                            cancellationToken);
                                        try
                                        {
                                            await webSocketBinding.WebSocket.WriteStringAsync(
                                                payload, cancellationToken);
                                        }
                                        finally
                                        {
                                            _webSocketWriteLock.Release();
                                        }
                                    }
                                    break;
                            }
                            break;
                    }
                }
            }
        }
    }
}
