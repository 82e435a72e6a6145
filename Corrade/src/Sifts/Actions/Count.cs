/*
 * Counts how many input strings match a regular expression and yields that count as a single
 * string. The pattern and its options come from the key-value pairs decoded from the parameter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using Logging = Corrade.Logging;

namespace Corrade.Sifts.Actions
{
    public class Count : Sift
    {
        public Count(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
        }

        public override string Name
        {
            get => "count";
        }

        public override async IAsyncEnumerable<string> Execute(IEnumerable<string> data, string param)
        {
            // Duplicate keys in param make the Dictionary constructor throw, and a missing
            // "pattern" key makes the indexer throw.
            IEnumerable<KeyValuePair<string, string>> arguments = KeyValue.Decode(param);
            Dictionary<string, string> matchOptions = new Dictionary<string, string>(arguments);

            // Without a parsable "options" value the expression is compiled; a parsed value
            // replaces Compiled rather than adding to it.
            if (!matchOptions.TryGetValue("options", out string options) ||
                !options.GetFlagsEnumValue(out RegexOptions regexOptions))
            {
                regexOptions = RegexOptions.Compiled;
            }

            Regex expression = new Regex(matchOptions["pattern"], regexOptions);

            // The whole input is enumerated once, so inputs "ab", "b", "ac" with pattern "^a"
            // yield "2", and an empty input yields "0".
            yield return data.Count(o => expression.IsMatch(o)).ToString();
        }
    }
}
