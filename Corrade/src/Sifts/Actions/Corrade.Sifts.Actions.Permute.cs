/*
 * Rotates the items by a number of places read from the parameter. A positive count moves items
 * from the front to the back, and a negative count moves them from the back to the front. A
 * parameter that is not an integer passes the items through unchanged. Execute copies the input
 * into a list and calls one of the private helpers once per place; each helper changes that list
 * in place and returns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Sifts.Actions
{
    #region PERMUTE

    public class Permute : Sift
    {
        public Permute(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
        }

        /// <summary>
        /// The name of the sift.
        /// </summary>
        public override string Name => nameof(Permute);

        public override async IAsyncEnumerable<string> Execute(IEnumerable<string> data, string param)
        {
            // If the number of rounds cannot be read, return the data unchanged.
            if (!int.TryParse(param, out var rounds))
            {
                foreach (var item in data)
                {
                    yield return item;
                }

                yield break;
            }

            var count = Math.Abs(rounds);
            // Copying into a list lets the helpers rotate in place without touching the caller's
            // sequence.
            var result = data.ToList();
            // The count check stops the helpers from indexing an empty list, and zero rounds
            // leaves the order as it is. With rounds 2 on a, b, c, two left shifts give c, a, b.
            while (count-- > 0 && result.Count > 0)
            {
                result = rounds > 0 ? PermuteLeft(result) : PermuteRight(result);
            }

            foreach (var item in result)
            {
                yield return item;
            }
        }

        private static List<string> PermuteRight(List<string> list)
        {
            var t = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            list.Insert(0, t);
            return list;
        }

        private static List<string> PermuteLeft(List<string> list)
        {
            var t = list[0];
            list.RemoveAt(0);
            list.Add(t);
            return list;
        }
    }

    #endregion
}
