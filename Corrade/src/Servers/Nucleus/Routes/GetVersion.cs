/*
 * Answers GET version with the version constant as a UTF-8 plain-text body. The bytes go through
 * the encoded stream that QValueStreams picks for the request, and any error is logged and
 * answered with 500.
 */
#region

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Properties;

#endregion

namespace Corrade.Servers.Nucleus.Routes
{
    public class GetVersion : Route
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Log _log;

        public GetVersion(Log log, CancellationToken cancellationToken) : base(log, cancellationToken)
        {
            _log = log;
            _cancellationToken = cancellationToken;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        public override string[] Path => new[] { "version" };

        public override HttpMethod Verb => HttpMethod.Get;

        public override async Task Execute(Context args)
        {
            await using var encodedOutputStream = Helpers.QValueStreams.EncodedStream(args.Request, args.Response);
            try
            {
                // The body is only the version text, with no newline and no other wrapping.
                await using var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(Constants.Corrade.CorradeVersion));
                // Status and content type are set before the copy writes the body.
                args.Response.StatusCode = (int)HttpStatusCode.OK;
                args.Response.ContentType = "text/plain";
                await inputStream.CopyToAsync(encodedOutputStream, _cancellationToken);
            }
            catch (Exception ex)
            {
                // The logged message uses the same string resource as the log routes.
                _log.Error(new LogMessage(Properties.Strings.Unable_to_read_log_file, ex.Message), ex);
                args.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
        }
    }
}
