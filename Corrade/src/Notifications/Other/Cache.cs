using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;

namespace Corrade.Notifications.Other
{
    /// <summary>
    /// Handles world cache notification.
    /// </summary>
    public sealed class Cache : Notification
    {
        /// <summary>
        /// Used to signal cancellation.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// The Corrade configuration.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// The Corrade instance.
        /// </summary>
        private Corrade _corrade;

        /// <summary>
        /// The Corrade log.
        /// </summary>
        private Log _log;

        /// <summary>
        /// The parameterless constructor leaves every field null and starts nothing. Dispose copes
        /// with this through its null check on the configuration.
        /// </summary>
        public Cache()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="corrade">Corrade instance.</param>
        /// <param name="configuration">Corrade configuration.</param>
        /// <param name="log">Corrade log instance.</param>
        /// <param name="cancellationToken">Used to signal cancellation.</param>
        public Cache(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade,
            configuration, log, cancellationToken)
        {
            // Set the Corrade instance.
            _corrade = corrade;

            // Set the Corrade configuration.
            _configuration = configuration;

            // Set the Corrade log.
            _log = log;

            // Set the cancellation token.
            _cancellationToken = cancellationToken;

            // Register with events required by the notification.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Unsubscribing removes the configuration's reference to this handler. Without it, the
        /// configuration would keep this instance reachable after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Deregister event handlers from events when disposing.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// The name of the notification.
        /// </summary>
        public override string Name => "cache";

        /// <summary>
        /// The notification handler.
        /// </summary>
        /// <param name="args">The arguments passed to the notification.</param>
        /// <returns></returns>
        protected override async Task ExecuteNotification(params object[] args)
        {
            // args[0] must be an EventArgs, or the cast throws InvalidCastException. Event types
            // that match neither case produce no notification.
            switch ((EventArgs)args[0])
            {
                // global:: starts the lookup at the root namespace. Otherwise the name would
                // resolve to this Cache class or to the Corrade type in scope.
                case global::Corrade.Cache.CacheItemAddedEventArgs cacheItemAdded:
                    await SendCacheItemAdded(cacheItemAdded);
                    break;

                case global::Corrade.Cache.CacheItemRemovedEventArgs cacheItemRemoved:
                    await SendCacheItemRemoved(cacheItemRemoved);
                    break;
            }
        }

        /// <summary>
        /// Handle configuration changes.
        /// </summary>
        /// <param name="sender">The changed configuration.</param>
        /// <param name="e">Not used.</param>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Update configurations on configuration changes.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Notifies the application about cache removal events.
        /// </summary>
        /// <param name="item">The cache removal event.</param>
        private async Task SendCacheItemRemoved(global::Corrade.Cache.CacheItemRemovedEventArgs item)
        {
            // A removal carries no value, only the asset type and key. Subscribers tell it apart
            // from an addition by "action", since both use the same keys.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"asset", item.AssetType.ToString()},
                {"key", item.Key},
                {"action", "remove"}
            };
            // With no subscribers the dictionary is built and discarded. The method contains no
            // await, so it runs to completion synchronously.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        /// <summary>
        /// Notifies the application about cache addition events.
        /// </summary>
        /// <param name="item">The cache addition event.</param>
        private async Task SendCacheItemAdded(global::Corrade.Cache.CacheItemAddedEventArgs item)
        {
            // Same shape as a removal plus "value". item.Value is passed through as an object, not
            // converted to text.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"asset", item.AssetType.ToString()},
                {"key", item.Key},
                {"value", item.Value},
                {"action", "add"}
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }
    }
}
