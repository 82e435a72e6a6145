/*
 * Turns a log4net event into an encrypted, base64-encoded JSON record for use in a pattern layout.
 * FeedbackMessage copies the timestamp, rendered message, level, logger name, version and any
 * exception text. Convert serializes that object to UTF-8 JSON and hashes a constant secret with
 * SHA-1 to form the key. It encrypts the JSON with the AES helper, using the key as lowercase hex,
 * and writes the base64 result to the writer.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using log4net.Core;
using log4net.Layout.Pattern;
using Newtonsoft.Json;
using CorradeConstants = Corrade.Constants;
using Corrade.Helpers;

namespace Corrade.Logging.log4net.Converters
{
    /// <summary>
    ///     Feedback pattern converter.
    /// </summary>
    public sealed class FeedbackPatternConverter : PatternLayoutConverter
    {
        /// <summary>
        ///     Converts feedback for logging.
        /// </summary>
        /// <param name="writer">the text writer</param>
        /// <param name="loggingEvent">the event to convert</param>
        protected override async void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            string jsonifiedLoggingEvent =
                JsonConvert.SerializeObject(new FeedbackMessage(loggingEvent));

            await using MemoryStream stream =
                new(Encoding.UTF8.GetBytes(jsonifiedLoggingEvent));
            using SHA1 sha1 = SHA1.Create();
            // The key is the 20-byte SHA-1 digest, which becomes a 40-character hex string before
            // it is passed to the AES helper.
            byte[] encryptionKey =
                sha1.ComputeHash(Encoding.UTF8.GetBytes(CorradeConstants.Secrets.FEEDBACK_SECRET));
            stream.Position = 0;
            string encryptedMessage = System.Convert.ToBase64String(Helpers.Cryptography.AES.Encrypt(stream.ToArray(),
                HexStringFromBytes(encryptionKey)));
            await writer.WriteAsync(encryptedMessage);
        }

        /// <summary>
        ///     Takes a byte array as input and spits out a string of hexstrings.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns>A string of hex.</returns>
        private static string HexStringFromBytes(byte[] bytes)
        {
            StringBuilder sb = new();
            foreach (byte b in bytes)
            {
                // "x2" gives two lowercase hex digits per byte with a leading zero, so 0x0A
                // becomes "0a" and the output is twice as long as the input.
                string hex = b.ToString("x2");
                sb.Append(hex);
            }

            return sb.ToString();
        }

        public class FeedbackMessage
        {
            public FeedbackMessage(LoggingEvent loggingEvent)
            {
                // Day-month-year order with a 24-hour clock and no time zone or fractional
                // seconds.
                Stamp = loggingEvent.TimeStamp.ToString("dd-MM-yyyy HH:mm:ss");
                Message = loggingEvent.RenderedMessage;
                Level = loggingEvent.Level.Name;
                Logger = loggingEvent.LoggerName;
                Version = CorradeConstants.Corrade.CorradeVersion;
                // Without an exception object the Exception property stays null, and default
                // Newtonsoft serialization writes it as a JSON null.
                if (loggingEvent.ExceptionObject is not null)
                    Exception = loggingEvent.GetExceptionString();
            }

            public string Stamp { get; set; }

            public string Message { get; set; }

            public string Level { get; set; }

            public string Logger { get; set; }

            public string Version { get; set; }

            public string Exception { get; set; }
        }
    }
}
