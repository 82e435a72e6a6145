/*
 * Three sift actions, each taking a sequence of strings and a parameter string and yielding
 * results lazily. JSONPath reads only the first input as JSON and yields the string value of each
 * token the path selects. Each keeps items by position stride. Match joins the inputs as CSV, runs
 * a regular expression over that one string and yields the captures of the numbered groups.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Corrade.Serialization;
using Newtonsoft.Json.Linq;

namespace Corrade
{
    namespace Sifts
    {
        namespace Actions
        {
            public class JSONPath : Sift
            {
                public JSONPath(Corrade corrade,
                    CorradeConfiguration.CorradeConfiguration configuration, global::Corrade.Logging.Log log,
                    CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
                {
                }

                public override string Name => "JSONPath";

                public override async IAsyncEnumerable<string> Execute(IEnumerable<string> data, string param)
                {
                    // Later elements are ignored, and an empty sequence yields nothing.
                    var first = data.FirstOrDefault();
                    if (first == null)
                        yield break;
                    // With errorWhenNoMatch false, a path that selects no token yields an empty
                    // sequence rather than throwing.
                    foreach (var result in JToken.Parse(first)
                        .SelectTokens(param, false)
                        .Select(token => token?.Value<string>()))
                    {
                        yield return result;
                    }
                }
            }
        }
    }

    namespace Sifts
    {
        namespace Actions
        {
            public class Each : Sift
            {
                public Each(Corrade corrade,
                    CorradeConfiguration.CorradeConfiguration configuration, global::Corrade.Logging.Log log,
                    CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
                {
                }

                public override string Name => "each";

                public override async IAsyncEnumerable<string> Execute(IEnumerable<string> data, string param)
                {
                    var each = 0;
                    // Items whose zero-based index is a multiple of the parameter are kept; for
                    // example "3" over a,b,c,d,e yields a and d. A negative value keeps the same
                    // items as its absolute value, and zero or unparsable text passes every item
                    // through.
                    if (int.TryParse(param, out each) && each != 0)
                    {
                        foreach (var result in data.Where((e, i) => i % each == 0))
                        {
                            yield return result;
                        }
                    }
                    else
                    {
                        foreach (var result in data)
                        {
                            yield return result;
                        }
                    }
                }
            }
        }
    }

    namespace Sifts
    {
        namespace Actions
        {
            public class Match : Sift
            {
                public Match(Corrade corrade,
                    CorradeConfiguration.CorradeConfiguration configuration, global::Corrade.Logging.Log log,
                    CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
                {
                }

                public override string Name => "match";

                public override async IAsyncEnumerable<string> Execute(IEnumerable<string> data, string param)
                {
                    // The parameter is decoded as key-value pairs; "pattern" holds the expression
                    // and "options" holds RegexOptions flags.
                    var parameters = new Dictionary<string, string>(KeyValue.Decode(param));
                    // Options that are missing or do not parse fall back to Compiled alone, and a
                    // missing pattern key throws.
                    if (!parameters.TryGetValue("options", out var optionsValue) ||
                        !ScriptExtensions.GetFlagsEnumValue(optionsValue, out RegexOptions options))
                        options = RegexOptions.Compiled;

                    // Group 0, the whole match, is skipped, so only capturing groups contribute.
                    // Every capture of a repeated group is yielded in order: pattern "(a)+" over
                    // "aa" yields "a" twice.
                    foreach (var result in new Regex(parameters["pattern"], options)
                        .Matches(new CSV(data))
                        .OfType<System.Text.RegularExpressions.Match>().Select(m => m.Groups)
                        .SelectMany(matchGroups => Enumerable.Skip(Enumerable.Range(0, matchGroups.Count), 1),
                            (matchGroups, i) => new {matchGroups, i})
                        .SelectMany(t => Enumerable.Range(0, t.matchGroups[t.i].Captures.Count),
                            (t, j) => t.matchGroups[t.i].Captures[j].Value))
                    {
                        yield return result;
                    }
                }
            }
        }
    }
}
