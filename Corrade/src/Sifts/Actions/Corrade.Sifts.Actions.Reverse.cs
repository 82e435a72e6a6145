/*
 * Yields the incoming items in reverse order and ignores the parameter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Sifts.Actions
{
    #region REVERSE

    public class Reverse : Sift
    {
        public Reverse(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
        }

        /// <summary>
        /// The name of the sift.
        /// </summary>
        public override string Name => nameof(Reverse);

        public override async IAsyncEnumerable<string> Execute(IEnumerable<string> data, string param)
        {
            // Enumerable.Reverse buffers every item before yielding the first one, so the input
            // must be finite; an empty input yields nothing.
            foreach (var item in data.Reverse())
            {
                yield return item;
            }
        }
    }

    #endregion
}
