using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Sifts.Actions
{
    #region RANDOM

    public class Random : Sift
    {
        public Random(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
        }

        /// <summary>
        /// The name of the sift.
        /// </summary>
        public override string Name => "random";

        /// <summary>
        /// A numeric parameter seeds the generator, so the same seed and list always pick the same
        /// entry; otherwise each call is unseeded.
        /// </summary>
        public override async IAsyncEnumerable<string> Execute(IEnumerable<string> data, string param)
        {
            // Create a pseudo-random number generator.
            var random = int.TryParse(param, out var seed)
                ? new System.Random(seed)
                : new System.Random();

            // Get the count so it can be randomly chosen.
            var count = data.Count();

            // If it is empty then return nothing.
            if (count == 0)
            {
                foreach (var item in data)
                {
                    yield return item;
                }

                yield break;
            }

            // The upper bound of Next is exclusive, so the index is always within 0 to count - 1
            // and one entry is returned.
            yield return data.ElementAtOrDefault(random.Next(0, count));
        }
    }

    #endregion
}
