/*
 * Forwards group-member departures reported by the group member cache to the notification
 * assemblies under the "membership" type. The constructor subscribes the handler to the cache, and
 * Dispose removes it before the base class finishes disposal. Cancellation, disposal and
 * null-reference exceptions during sending are swallowed, and configuration changes only swap the
 * stored configuration reference.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Corrade.Cache;
using CorradeConfiguration;

namespace Corrade.Events
{
    public class GroupMemberParted : Event
    {
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GroupMemberParted(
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
            _corrade.GroupMemberCache.GroupMemberParted += OnGroupMemberParted;
        }

        /// <summary>
        /// Unsubscribes from the cache so that departures occurring after disposal are not
        /// forwarded.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Remove the property changed handler.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            // Remove the event handlers.
            _corrade.GroupMemberCache.GroupMemberParted -= OnGroupMemberParted;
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
        /// Async void, so the cache is not held up by the notification; exception types other than
        /// the three caught below escape the method.
        /// </summary>
        private async void OnGroupMemberParted(object sender, GroupMemberPartedEventArgs e)
        {
            try
            {
                // Shares the "membership" type with join notices, and passes the cache's parted
                // arguments on unchanged.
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
