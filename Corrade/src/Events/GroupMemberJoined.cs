/*
 * Forwards group-member joins reported by the group member cache to the notification assemblies
 * under the "membership" type. The handler is attached to the cache in the constructor and
 * detached in Dispose before the base disposal. Cancellation, disposal and null-reference
 * exceptions from the notification are swallowed, and a configuration change only replaces the
 * stored configuration object.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Corrade.Cache;
using CorradeConfiguration;

namespace Corrade.Events
{
    public class GroupMemberJoined : Event
    {
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GroupMemberJoined(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken
        ) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;

            // Listen for configuration changes.
            _configuration.PropertyChanged += Configuration_PropertyChanged;

            // Install the event handlers.
            _corrade.GroupMemberCache.GroupMemberJoined += OnGroupMemberJoined;
        }

        /// <summary>
        /// Removes the cache subscription so that joins seen after disposal no longer reach this
        /// object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Remove the property changed handler.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            // Remove the event handlers.
            _corrade.GroupMemberCache.GroupMemberJoined -= OnGroupMemberJoined;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fires on configuration change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copy back the configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// Async void, so the cache's event call does not wait for delivery; only cancellation,
        /// disposal and null-reference exceptions are contained here.
        /// </summary>
        private async void OnGroupMemberJoined(object sender, GroupMemberJoinedEventArgs e)
        {
            try
            {
                // Uses "membership" rather than the "friendship" type used by the friend events,
                // with the cache's join arguments passed on unchanged.
                await _corrade.NotificationAssemblies.Execute("membership", e);
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (NullReferenceException)
            {
            }
        }
    }
}
