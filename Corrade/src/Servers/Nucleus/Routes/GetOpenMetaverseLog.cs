/*
 * Serves GET log/OpenMetaverse.log, the text of the log4net appender named
 * OpenMetaverseSlidingAppender. Execute finds that SlidingMemoryAppender in the log4net hierarchy,
 * joins its rendered event messages and streams the UTF-8 bytes to the client through the encoded
 * response stream. The answer is 404 when the appender is not configured and 500 when reading or
 * copying fails; on success no status is set here.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Logging.log4net;
using Corrade.Properties;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

#endregion

namespace Corrade.Servers.Nucleus.Routes
{
    public class GetOpenMetaverseLog : Route
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Log _log;

        public GetOpenMetaverseLog(Log log, CancellationToken cancellationToken) : base(log, cancellationToken)
        {
            _log = log;
            _cancellationToken = cancellationToken;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        public override string[] Path => new[] { "log", "OpenMetaverse.log" };

        public override HttpMethod Verb => HttpMethod.Get;

        public override async Task Execute(Context args)
        {
            await using var encodedOutputStream = Helpers.QValueStreams.EncodedStream(args.Request, args.Response);
            // A repository that is not a Hierarchy makes reader null, so the lookup below yields
            // null and the route answers 404.
            var reader = LogManager.GetRepository(Assembly.GetCallingAssembly()) as Hierarchy;
            // Compared ordinally, so a name differing only in case is not found.
            var appender = reader?.GetAppenders().OfType<SlidingMemoryAppender>().FirstOrDefault(appender => string.Equals(appender.Name, "OpenMetaverseSlidingAppender", StringComparison.Ordinal));
            if (appender == null)
            {
                args.Response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            try
            {
                var events = new List<LoggingEvent>();
                events.AddRange(appender.GetEvents());
                // Joined with "\n" and nothing after the last message; an appender with no events
                // produces a zero-length body.
                var concatenatedString = string.Join("\n", events.Select(logEvent => logEvent.RenderedMessage));
                await using var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(concatenatedString));
                // The copy honours the route's cancellation token, so cancelling can end it
                // partway and send it to the catch below.
                await inputStream.CopyToAsync(encodedOutputStream, _cancellationToken);
            }
            catch (Exception ex)
            {
                _log.Error(new LogMessage(Strings.Unable_to_read_log_file, ex.Message), ex);
                args.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
        }
    }
}
