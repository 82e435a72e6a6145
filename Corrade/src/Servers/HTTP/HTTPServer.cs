using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization;
using ContentType = Corrade.Constants.Corrade.ContentType;
using Strings = Corrade.Properties.Strings;

namespace Corrade
{
    namespace Servers
    {
        namespace HTTP
        {
            /// <summary>
            ///     Takes commands over HTTP: every POST body on one of the configured prefixes is one command in the
            ///     configured script language (optionally gzip- or deflate-compressed, as named by Content-Encoding),
            ///     and the reply body is the serialized command result. Other methods get 405, input that does not
            ///     parse to a command gets 400, a command without a result gets 204 and a failing command gets 500.
            /// </summary>
            public class HTTPServer : IDisposable
            {
                private readonly Corrade _corrade;
                private readonly CancellationToken _corradeCancellationToken;
                private readonly Log _log;
                private readonly ConcurrentDictionary<Task, byte> _requests = new ConcurrentDictionary<Task, byte>();
                private readonly object _startStopLock = new object();
                private readonly UTF8Encoding _utf8Encoding = new UTF8Encoding(false);
                private CorradeConfiguration.CorradeConfiguration _configuration;
                private bool _disposed;
                private HttpListener _listener;
                private Task _processHTTPRequestsTask;
                private CancellationTokenSource _serverCancellationTokenSource;
                private string _settings;

                public HTTPServer(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
                                  CancellationToken cancellationToken)
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _corradeCancellationToken = cancellationToken;
                    _settings = Settings(_configuration);
                    _configuration.PropertyChanged += Configuration_PropertyChanged;
                    StartStop(_configuration.Servers.HTTPServer.Enable);
                }

                public void Dispose()
                {
                    lock (_startStopLock)
                    {
                        if (_disposed)
                            return;
                        _disposed = true;
                        _configuration.PropertyChanged -= Configuration_PropertyChanged;
                        // Let the commands that are running finish and answer before the listener closes.
                        Stop(Constants.Corrade.servicesTimeout);
                    }
                }

                /// <summary>
                ///     The HTTP settings as one string, to tell whether a configuration change concerns this server.
                /// </summary>
                private static string Settings(CorradeConfiguration.CorradeConfiguration configuration)
                {
                    var http = configuration.Servers?.HTTPServer;
                    return http is null
                        ? string.Empty
                        : $"{http.Enable}\n{string.Join("\n", http.Prefixes ?? [])}";
                }

                // restart only when the HTTP settings changed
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

                    StartStop(_configuration.Servers.HTTPServer.Enable);
                }

                private void StartStop(bool start)
                {
                    lock (_startStopLock)
                    {
                        Stop(0);
                        if (!start || _disposed)
                            return;
                        try
                        {
                            Start();
                        }
                        catch (Exception ex)
                        {
                            _log.Error(new LogMessage(Strings.Could_not_start_HTTP_server, ex.Message), ex);
                            Stop(0);
                        }
                    }
                }

                private void Start()
                {
                    if (!HttpListener.IsSupported)
                    {
                        _log.Error(new LogMessage(Strings.The_HTTP_server_could_not_be_started));
                        return;
                    }

                    _log.Info(new LogMessage(Strings.Starting_HTTP_server,
                        string.Join(", ", _configuration.Servers.HTTPServer.Prefixes)));
                    var listener = new HttpListener();
                    foreach (var prefix in _configuration.Servers.HTTPServer.Prefixes.Where(prefix =>
                                 !string.IsNullOrWhiteSpace(prefix)))
                    {
                        try
                        {
                            listener.Prefixes.Add(prefix.Trim());
                        }
                        catch (Exception ex)
                        {
                            _log.Warn(new LogMessage(Strings.HTTP_processing_error, prefix, ex.Message));
                        }
                    }

                    if (listener.Prefixes.Count == 0)
                    {
                        _log.Error(new LogMessage(Strings.Could_not_bind_to_any_supplied_HTTP_prefixes));
                        listener.Close();
                        return;
                    }

                    try
                    {
                        listener.Start();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(new LogMessage(Strings.The_HTTP_server_could_not_be_started, ex.Message), ex);
                        listener.Close();
                        return;
                    }

                    _listener = listener;
                    _serverCancellationTokenSource =
                        CancellationTokenSource.CreateLinkedTokenSource(_corradeCancellationToken);
                    _processHTTPRequestsTask = ProcessHTTPRequests(listener, _serverCancellationTokenSource.Token);
                }

                /// <summary>
                ///     Stops accepting requests, waits up to the given time for the requests being served, then closes.
                /// </summary>
                private void Stop(int millisecondsTimeout)
                {
                    if (_listener is null)
                        return;

                    _log.Info(new LogMessage(Strings.Stopping_HTTP_server));
                    _serverCancellationTokenSource?.Cancel();
                    try
                    {
                        _processHTTPRequestsTask?.Wait(CancellationToken.None);
                        Task.WaitAll(_requests.Keys.ToArray(), millisecondsTimeout);
                    }
                    catch (Exception)
                    {
                        /* the request tasks log their own errors */
                    }

                    try
                    {
                        _listener.Close();
                    }
                    catch (ObjectDisposedException)
                    {
                    }

                    _listener = null;
                    _processHTTPRequestsTask = null;
                    // not disposed: requests still being answered hold its token
                    _serverCancellationTokenSource = null;
                }

                private async Task ProcessHTTPRequests(HttpListener listener, CancellationToken cancellationToken)
                {
                    try
                    {
                        do
                        {
                            var context = await listener.GetContextAsync().WaitAsync(cancellationToken)
                                                        .ConfigureAwait(false);
                            var request = ProcessHTTPRequest(context, cancellationToken);
                            _requests.TryAdd(request, 0);
                            _ = request.ContinueWith(task => _requests.TryRemove(task, out _),
                                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                                TaskScheduler.Default);
                        } while (!cancellationToken.IsCancellationRequested);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException ||
                                               ex is HttpListenerException && !listener.IsListening)
                    {
                        /* cancelled */
                    }
                    catch (Exception ex)
                    {
                        _log.Error(new LogMessage(Strings.HTTP_server_thread_failure, ex.Message), ex);
                    }
                }

                private async Task ProcessHTTPRequest(HttpListenerContext context, CancellationToken cancellationToken)
                {
                    var response = context.Response;
                    try
                    {
                        _log.Info(new LogMessage(Strings.Received_HTTP_message, context.Request.RemoteEndPoint,
                            context.Request.HttpMethod, context.Request.Url?.AbsolutePath));

                        if (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                        {
                            response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                            response.AddHeader("Allow", "POST");
                            return;
                        }

                        string body;
                        try
                        {
                            body = await ReadBody(context.Request, cancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
                        {
                            _log.Warn(new LogMessage(Strings.Failed_processing_HTTP_request, ex.Message));
                            response.StatusCode = (int)HttpStatusCode.BadRequest;
                            return;
                        }

                        using var scriptInput = new ScriptInput(_corrade, _configuration);
                        if (!scriptInput.Process(body) ||
                            !scriptInput.TryGetValue("command", out var command) || command is not string)
                        {
                            response.StatusCode = (int)HttpStatusCode.BadRequest;
                            return;
                        }

                        var commandAssemblies = _corrade.CommandAssemblies;
                        if (commandAssemblies is null)
                        {
                            response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                            return;
                        }

                        _log.Info(new LogMessage(Strings.HTTP_received_command, command));

                        var result = await commandAssemblies.Execute(scriptInput).ConfigureAwait(false);
                        if (result is null)
                        {
                            response.StatusCode = (int)HttpStatusCode.NoContent;
                            return;
                        }

                        using var scriptOutput = new ScriptOutput(_configuration);
                        var bytes = _utf8Encoding.GetBytes(scriptOutput.Process(result) ?? string.Empty);
                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.ContentType = _configuration.ScriptLanguage switch
                        {
                            "JSON" => ContentType.jsonString,
                            "WAS" => ContentType.wwwFormUrlencoded,
                            _ => ContentType.textPlain
                        };
                        response.ContentEncoding = _utf8Encoding;
                        response.ContentLength64 = bytes.Length;
                        await response.OutputStream.WriteAsync(bytes, _corradeCancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(new LogMessage(Strings.HTTP_processing_error, ex.Message), ex);
                        try
                        {
                            response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        }
                        catch (Exception)
                        {
                            /* headers already sent or connection gone */
                        }
                    }
                    finally
                    {
                        try
                        {
                            response.Close();
                        }
                        catch (Exception)
                        {
                            /* connection gone */
                        }
                    }
                }

                /// <summary>
                ///     Reads the request body as UTF-8, decompressed according to Content-Encoding.
                /// </summary>
                private async Task<string> ReadBody(HttpListenerRequest request, CancellationToken cancellationToken)
                {
                    await using var body = new MemoryStream();
                    await request.InputStream.CopyToAsync(body, cancellationToken).ConfigureAwait(false);
                    var bytes = body.GetBuffer();
                    body.Position = 0;
                    await using Stream stream =
                        (request.Headers["Content-Encoding"]?.Trim().ToLowerInvariant() ?? string.Empty) switch
                        {
                            "" or "identity" => body,
                            "gzip" or "x-gzip" => new GZipStream(body, CompressionMode.Decompress),
                            // zlib-wrapped as the HTTP standard has it, or raw deflate as some clients send it
                            "deflate" when body.Length >= 2 && (bytes[0] & 0x0F) == 8 &&
                                           (bytes[0] << 8 | bytes[1]) % 31 == 0 =>
                                new ZLibStream(body, CompressionMode.Decompress),
                            "deflate" => new DeflateStream(body, CompressionMode.Decompress),
                            var encoding => throw new NotSupportedException(encoding)
                        };
                    using var reader = new StreamReader(stream, _utf8Encoding, false);
                    return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
