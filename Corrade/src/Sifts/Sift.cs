/*
 * Abstract base for named operations that turn a sequence of strings and one parameter into an
 * asynchronous stream of strings. Subclasses supply Name and Execute and must chain to the
 * protected constructor, which keeps none of its arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Corrade.Sifts
{
    public abstract class Sift
    {
        public bool Active = false;

        /// <summary>
        /// Private and empty, so subclasses can only come in through the protected four-argument
        /// constructor.
        /// </summary>
        private Sift()
        {
        }
        
        protected Sift(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, global::Corrade.Logging.Log log,
            CancellationToken cancellationToken) : this()
        {
        }
        #region IDisposable Support
        private bool _disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public abstract string Name { get; }
        //Method which does an action
        public abstract IAsyncEnumerable<string> Execute(IEnumerable<string> data, string param);
        #endregion
    }
}
