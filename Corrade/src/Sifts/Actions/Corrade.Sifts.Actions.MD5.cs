/*
 * Builds a CSV value from the incoming items, hashes its UTF-8 bytes with MD5 and yields a single
 * lowercase hexadecimal string; the parameter is ignored.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CorradeConfiguration;
using OpenMetaverse.Types;
using Corrade.Logging;
using Corrade.Serialization;

namespace Corrade.Sifts.Actions
{
    #region MD5

    public class MD5 : Sift
    {
        public MD5(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
        }

        /// <summary>
        /// The name of the sift.
        /// </summary>
        public override string Name => nameof(MD5);

        public override async IAsyncEnumerable<string> Execute(IEnumerable<string> data, string param)
        {
            // The hash object is disposed only after the single result has been yielded.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var strBuilder = new StringBuilder();
                // MD5 always returns 16 bytes, so the resulting string is always 32 characters
                // long.
                foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(new CSV(data))))
                {
                    // The x2 format pads each byte to two lowercase hex digits, so 10 becomes 0a
                    // and every byte keeps a fixed width.
                    strBuilder.AppendFormat(Utils.EnUsCulture, @"{0:x2}", b);
                }

                yield return strBuilder.ToString();
            }
        }
    }

    #endregion
}
