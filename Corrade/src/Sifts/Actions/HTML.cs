/*
 * Parses the incoming text chunks as one HTML document and yields the inner HTML of the first node
 * that the XPath expression in param matches.
 */
using System.Collections.Generic;
using System.Threading;
using CorradeConfiguration;
using HtmlAgilityPack;
using Corrade.Logging;

namespace Corrade.Sifts.Actions
{
    public class HTML : Sift
    {
        public HTML
        (
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken
        ) : base
        (
            corrade,
            configuration,
            log,
            cancellationToken
        )
        {
        }

        public override string Name { get; } = nameof(HTML);
        
        public override async IAsyncEnumerable<string> Execute
        (
            IEnumerable<string> data,
            string param
        )
        {
            HtmlDocument htmlDocument = new HtmlDocument();
            // Chunks are joined with no separator, so markup split across items is rebuilt exactly
            // as written.
            htmlDocument.LoadHtml(string.Join("", data));
            
            // Exactly one value is yielded, which is an empty string when nothing matches.
            yield return htmlDocument.DocumentNode.SelectSingleNode(param)?.InnerHtml ?? string.Empty;
        }
    }
}
