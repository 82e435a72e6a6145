/*
 * Abstract base for keyed collections of tracked items: each subclass reports the item type it
 * holds through Type, stores items by UUID, and implements add, lookup, removal, clearing,
 * enumeration and change notification. TrackedAssemblies builds each subclass by reflection
 * through a constructor taking these four arguments, then registers it under its Type, so a
 * subclass without that constructor is not loaded.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using CorradeConfiguration;
using Corrade;
using Corrade.Logging;
using Corrade.Properties;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Tracking
{
    /// <summary>
    /// The base class for all tracked structures.
    /// </summary>
    public abstract class Tracked : INotifyCollectionChanged, IDisposable, IEnumerable
    {
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log Log;
        /// <summary>
        /// Key under which TrackedAssemblies registers the instance; if two subclasses report the
        /// same Type, only the first registered is kept.
        /// </summary>
        public abstract Type Type { get; }

        protected Tracked(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            Log = log;
            _cancellationToken = cancellationToken;
        }

        public abstract IEnumerator GetEnumerator();
        public abstract event NotifyCollectionChangedEventHandler CollectionChanged;
        public abstract void Clear();
        public abstract bool TryGet<T>(UUID ID, out T item) where T : class;
        public abstract void Add<T>(T tracked) where T : class;
        public abstract void Remove<T>(UUID tracked);

        #region IDisposable Support

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // Guards against repeat calls; the subclasses here release their own resources before
            // calling this.
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
