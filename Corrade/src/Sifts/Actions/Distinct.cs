/*
 * Streams the input strings with repeats removed, so each value passes only once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Logging = Corrade.Logging;

namespace Corrade.Sifts.Actions
{
    public class Distinct : Sift
    {
        public Distinct(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
        }

        public override string Name
        {
            get => "distinct";
        }

        public override async IAsyncEnumerable<string> Execute(IEnumerable<string> data, string param)
        {
            // Distinct uses default string equality, so "A" and "a" both pass; each new value is
            // yielded when first seen, and the values already produced are remembered.
            foreach (var element in data.Distinct())
            {
                yield return element;
            }
        }
    }
}
