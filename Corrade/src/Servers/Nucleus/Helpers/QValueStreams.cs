using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

namespace Corrade.Servers.Nucleus.Helpers
{
    /// <summary>
    ///     The streams Nucleus routes write and read through: the reply compressed with the coding that
    ///     Accept-Encoding weighs highest, and the request body decompressed as its Content-Encoding names.
    /// </summary>
    public static class QValueStreams
    {
        /// <summary>
        ///     The codings Nucleus answers with; "identity" is the reply as it is.
        /// </summary>
        private static readonly string[] Codings = { "gzip", "deflate", "br", "identity" };

        /// <summary>
        ///     The response's output stream through the accepted coding with the highest q-value (the first
        ///     listed on a tie, none when nothing is accepted); sets Content-Encoding when it compresses.
        /// </summary>
        public static Stream EncodedStream(HttpListenerRequest request, HttpListenerResponse response)
        {
            var coding = (request.Headers["Accept-Encoding"] ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(QValue)
                .Where(accepted => accepted.Q > 0 && Codings.Contains(accepted.Coding))
                .OrderByDescending(accepted => accepted.Q)
                .Select(accepted => accepted.Coding)
                .FirstOrDefault() ?? "identity";
            if (coding != "identity")
                response.AddHeader("Content-Encoding", coding);
            return coding switch
            {
                "gzip" => new GZipStream(response.OutputStream, CompressionLevel.Optimal, true),
                "deflate" => new ZLibStream(response.OutputStream, CompressionLevel.Optimal, true),
                "br" => new BrotliStream(response.OutputStream, CompressionLevel.Optimal, true),
                _ => response.OutputStream
            };
        }

        /// <summary>
        ///     The request's body, decompressed when its Content-Encoding is gzip, deflate or br.
        /// </summary>
        public static Stream DecodedStream(HttpListenerRequest request, bool leaveOpen)
        {
            return request.Headers["Content-Encoding"]?.Trim().ToLowerInvariant() switch
            {
                "gzip" => new GZipStream(request.InputStream, CompressionMode.Decompress, leaveOpen),
                "deflate" => new ZLibStream(request.InputStream, CompressionMode.Decompress, leaveOpen),
                "br" => new BrotliStream(request.InputStream, CompressionMode.Decompress, leaveOpen),
                _ => request.InputStream
            };
        }

        /// <summary>
        ///     "gzip;q=0.5" gives (gzip, 0.5); no q means 1 and an unreadable one 0.
        /// </summary>
        private static (string Coding, double Q) QValue(string accepted)
        {
            var parts = accepted.Split(';', StringSplitOptions.TrimEntries);
            var q = parts.Skip(1).Select(parameter => parameter.Split('=', 2, StringSplitOptions.TrimEntries))
                .FirstOrDefault(parameter => parameter.Length == 2 && parameter[0].Equals("q", StringComparison.OrdinalIgnoreCase));
            return (parts[0].ToLowerInvariant(),
                q is null ? 1 : double.TryParse(q[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0);
        }
    }
}
