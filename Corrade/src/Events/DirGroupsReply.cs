/*
 * Forwards directory search replies for groups to the notification assemblies under the
 * "directory" key. The constructor subscribes to the client's Directory groups-reply event and to
 * configuration changes. Dispose removes both before base disposal, so later replies stop reaching
 * this instance.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Helpers;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events
{
    public class DirGroupsReply : Event
    {
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Reassigned by Configuration_PropertyChanged to the configuration object that raised the
        /// change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public DirGroupsReply(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken
        ) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;

            // Subscribed on the client's Directory object; Dispose removes this same handler.
            _corrade.Directory.DirGroupsReply += OnDirGroups;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            _corrade.Directory.DirGroupsReply -= OnDirGroups;
            base.Dispose(disposing);
        }

        /// <summary>
        /// async void, so nothing awaits it; cancellation, disposal or null-reference failures
        /// inside the dispatch are swallowed and that reply is dropped.
        /// </summary>
        private async void OnDirGroups(object sender, DirGroupsReplyEventArgs e)
        {
            try
            {
                // The key is shared with the other directory reply handlers, so the args type
                // carries the distinction.
                await _corrade.NotificationAssemblies.Execute("directory", e);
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

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the sender is used, never the changed property's name.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
