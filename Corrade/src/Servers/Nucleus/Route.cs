using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;

namespace Corrade.Servers.Nucleus
{
    /// <summary>
    ///     A Nucleus route: the server hands it the requests whose verb and path (the URL segments after the
    ///     prefix) are its own.
    /// </summary>
    public abstract class Route : IDisposable
    {
        protected Route(Log log, CancellationToken cancellationToken)
        {
        }

        /// <summary>
        ///     The URL segments after the prefix, e.g. { "log", "Corrade.log" }.
        /// </summary>
        public abstract string[] Path { get; }

        public abstract HttpMethod Verb { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public abstract Task Execute(Context args);

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
