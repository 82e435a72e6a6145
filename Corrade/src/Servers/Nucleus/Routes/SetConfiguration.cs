/*
 * Accepts a POST that carries a Base64, AES-encrypted CorradeConfiguration and writes it to the
 * configuration file. Execute needs a non-empty Session cookie, makes sure the path to the file
 * exists, then decodes and decrypts the body with a key derived from the cookie. The XML is
 * deserialized, then serialized again with indentation and a DOCTYPE into memory, and only then
 * copied over the file. Any failure is logged as a warning and answered with 500; the response
 * stream is flushed in every case.
 */
#region

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using Corrade.Helpers.Cryptography;
using Corrade.Helpers.IO;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

#endregion

namespace Corrade.Servers.Nucleus.Routes
{
    public class SetConfiguration : Route
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Log _log;

        public SetConfiguration(Log log, CancellationToken cancellationToken) : base(log, cancellationToken)
        {
            _log = log;
            _cancellationToken = cancellationToken;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        public override string[] Path => new[] { "cfg", "CorradeConfiguration.xml" };

        public override HttpMethod Verb => HttpMethod.Post;

        public override async Task Execute(Context args)
        {
            // Nothing is written to this stream apart from the flush in finally, so the reply is
            // carried only by its status.
            await using var decodedOutputStream = Helpers.QValueStreams.EncodedStream(args.Request, args.Response);
            await using var decodedInputStream = Helpers.QValueStreams.DecodedStream(args.Request, false);
            try
            {
                _log.Info(new LogMessage(Strings.Attempting_to_apply_configuration));
                var session = args.Request.Cookies["Session"];
                // A missing or empty cookie throws into the catch below, so the client gets 500
                // rather than a separate status.
                if (session == null || string.IsNullOrEmpty(session.Value))
                    throw new ArgumentException("No session found");
                if (!Files.CreatePathTo(Constants.Files.CorradeConfigurationFile, out var createException))
                {
                    _log.Error(new LogMessage(Strings.Could_not_create_path_to_file, Constants.Files.CorradeConfigurationFile,
                                              createException.Message), createException);
                    // Rethrown so the catch below sets 500; this failure is therefore logged
                    // twice, as an error and as a warning.
                    throw createException;
                }

                await using var encryptedMemoryStream = new MemoryStream();
                await decodedInputStream.CopyToAsync(encryptedMemoryStream, _cancellationToken);
                encryptedMemoryStream.Position = 0;
                // The body must be Base64 text in ASCII; malformed input throws FormatException,
                // and the existing file is left alone.
                var encryptedBytes = Convert.FromBase64String(Encoding.ASCII.GetString(encryptedMemoryStream.ToArray()));
                using var algorithm = SHA1.Create();
                // The key is the SHA-1 of the UTF-8 cookie value: 20 bytes, passed to AES.Decrypt
                // as 40 lowercase hex characters.
                var sessionHash = algorithm.ComputeHash(Encoding.UTF8.GetBytes(session.Value ?? string.Empty));
                var configurationData = AES.Decrypt(encryptedBytes, HexStringFromBytes(sessionHash));
                await using var decryptedMemoryStream = new MemoryStream(configurationData) { Position = 0 };

                // Deserializing first means a body that does not parse as CorradeConfiguration
                // throws here, before the file is opened.
                var newConfiguration = (CorradeConfiguration.CorradeConfiguration)CorradeConfiguration.CorradeConfiguration.XmlSerializer.Deserialize(decryptedMemoryStream);
                await using var memoryStream = new MemoryStream();
                await using var xmlWriter = XmlWriter.Create(memoryStream, new XmlWriterSettings
                {
                    Async = true,
                    Indent = true,
                    IndentChars = "    ",
                    OmitXmlDeclaration = false
                });
                // The internal subset declares xmlns:xsi and xsi:noNamespaceSchemaLocation as
                // optional CDATA attributes of the root element.
                await xmlWriter.WriteDocTypeAsync(nameof(CorradeConfiguration), null, null,
                                                  $"<!ATTLIST {nameof(CorradeConfiguration)} xmlns:xsi CDATA #IMPLIED xsi:noNamespaceSchemaLocation CDATA #IMPLIED>");
                CorradeConfiguration.CorradeConfiguration.XmlSerializer.Serialize(xmlWriter, newConfiguration);
                // FileMode.Create truncates an existing file, and FileShare.ReadWrite lets other
                // handles read or write it during the copy.
                var configurationFileStream = new FileStream(Constants.Files.CorradeConfigurationFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                await using (configurationFileStream)
                {
                    // Rewound because serialization left the position at the end of the buffer.
                    memoryStream.Position = 0;
                    await memoryStream.CopyToAsync(configurationFileStream, _cancellationToken);
                }

                _log.Info(new LogMessage(Strings.Configuration_applied));
            }
            catch (Exception ex)
            {
                _log.Warn(new LogMessage(Strings.Unable_to_save_configuration, ex.Message));
                args.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                // Runs on success and on failure, so the stream is flushed before it is disposed.
                await decodedOutputStream.FlushAsync(_cancellationToken);
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits: {0x0A, 0xFF} gives "0aff".
        /// </summary>
        private static string HexStringFromBytes(byte[] bytes) => bytes.Aggregate(new StringBuilder(),
                                                                                 (sb, v) => sb.Append(v.ToString("x2"))).ToString();
    }
}
