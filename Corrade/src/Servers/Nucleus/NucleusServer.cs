using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Configuration = NucleusConfiguration.Configuration;
using Strings = Corrade.Properties.Strings;

namespace Corrade.Servers.Nucleus
{
    /// <summary>
    ///     Nucleus, the built-in web admin: an HTTP listener on the configured prefix that takes the code word
    ///     as the password of HTTP basic authentication and hands each request to the route of its verb and path.
    /// </summary>
    public class NucleusServer : IDisposable
    {
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Configuration _configuration;
        private readonly Log _log;
        private readonly ConcurrentDictionary<Task, byte> _requests = new ConcurrentDictionary<Task, byte>();
        private bool _disposed;
        private HttpListener _listener;
        private Task _processRequestsTask;
        private Route[] _routes = [];

        /// <summary>
        ///     Starts listening straight away; a failure to start is logged.
        /// </summary>
        public NucleusServer(Configuration configuration, Log log, CancellationToken cancellationToken)
        {
            _configuration = configuration;
            _log = log;
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Start();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            if (_listener is not null)
            {
                _log.Info(new LogMessage(Strings.Stopping_Nucleus));
                _cancellationTokenSource.Cancel();
                try
                {
                    _processRequestsTask.Wait(CancellationToken.None);
                    Task.WaitAll(_requests.Keys.ToArray(), Constants.Corrade.servicesTimeout);
                }
                catch (Exception)
                {
                    /* the request tasks log their own errors */
                }

                _listener.Close();
            }

            foreach (var route in _routes)
                route.Dispose();
            _cancellationTokenSource.Dispose();
        }

        private void Start()
        {
            _log.Info(new LogMessage(Strings.Starting_Nucleus));
            if (string.Equals(_configuration.CodeWord, new Configuration().CodeWord, StringComparison.Ordinal))
                _log.Warn(new LogMessage(Strings.Nucelus_is_using_the_default_password));
            var listener = new HttpListener
            {
                AuthenticationSchemes = AuthenticationSchemes.Basic,
                Realm = Constants.Corrade.serviceName
            };
            try
            {
                listener.Prefixes.Add(_configuration.Prefix);
                listener.Start();
            }
            // address in use: EADDRINUSE on Linux (98) and macOS (48); on Windows a sharing violation (32) or
            // a prefix that another process registered (183)
            catch (HttpListenerException ex) when (ex.ErrorCode is 98 or 48 or 32 or 183)
            {
                _log.Error(new LogMessage(
                    Strings.The_Nucleus_port_is_already_in_use_please_check_other_running_instances_of_Corrade,
                    _configuration.Prefix));
                listener.Close();
                return;
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Nucleus_could_not_be_started, ex.Message), ex);
                listener.Close();
                return;
            }

            _routes = typeof(Route).Assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(Route)) && !type.IsAbstract)
                .Select(type => (Route)Activator.CreateInstance(type, _log, _cancellationTokenSource.Token))
                .ToArray();
            _listener = listener;
            _processRequestsTask = ProcessRequests(listener, _cancellationTokenSource.Token);
        }

        private async Task ProcessRequests(HttpListener listener, CancellationToken cancellationToken)
        {
            try
            {
                do
                {
                    var context = await listener.GetContextAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
                    var request = ProcessRequest(context);
                    _requests.TryAdd(request, 0);
                    _ = request.ContinueWith(task => _requests.TryRemove(task, out _), CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                } while (!cancellationToken.IsCancellationRequested);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException ||
                                       ex is HttpListenerException && !listener.IsListening)
            {
                /* stopped */
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.nucleus_server_error, ex.Message), ex);
            }
        }

        /// <summary>
        ///     Checks the code word, finds the route by the path after the prefix and the verb, and runs it.
        /// </summary>
        private async Task ProcessRequest(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                if (context.User?.Identity is not HttpListenerBasicIdentity identity ||
                    !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(identity.Password ?? string.Empty),
                        Encoding.UTF8.GetBytes(_configuration.CodeWord ?? string.Empty)))
                    throw new HTTPServerException(HTTPServerError.Unauthorized);

                // the prefix's own segments, e.g. one for http://+:54377/nucleus/
                var prefixSegments = _configuration.Prefix.Split("://", 2)[^1]
                    .Split('/', StringSplitOptions.RemoveEmptyEntries).Length - 1;
                var path = context.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Skip(prefixSegments).Select(Uri.UnescapeDataString).ToArray();
                var routes = _routes.Where(route => route.Path.SequenceEqual(path, StringComparer.Ordinal)).ToArray();
                if (routes.Length == 0)
                    throw new HTTPServerException(HTTPServerError.NotFound);
                var selected = routes.FirstOrDefault(route =>
                                   string.Equals(route.Verb.Method, context.Request.HttpMethod,
                                       StringComparison.OrdinalIgnoreCase)) ??
                               throw new HTTPServerException(HTTPServerError.MethodNotAllowed);

                await selected.Execute(new Context
                {
                    Request = context.Request,
                    Response = response,
                    User = context.User,
                    Path = path,
                    SubPath = []
                }).ConfigureAwait(false);
            }
            catch (HTTPServerException ex)
            {
                _log.Warn(new LogMessage(Strings.Failed_processing_Nucleus_request, context.Request.HttpMethod,
                    context.Request.Url?.AbsolutePath, ex.Error));
                response.StatusCode = int.Parse(ex.Status);
                response.StatusDescription = ex.Error;
                if (response.StatusCode == (int)HttpStatusCode.Unauthorized)
                    response.AddHeader("WWW-Authenticate", $"Basic realm=\"{Constants.Corrade.serviceName}\"");
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Nucleus_processing_error, ex.Message), ex);
                try
                {
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                catch (Exception)
                {
                    /* headers already sent */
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
    }
}
