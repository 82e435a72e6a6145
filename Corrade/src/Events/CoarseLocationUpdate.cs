/*
 * Passes coarse location updates from the grid on to the notification assemblies under the
 * "coarse" key. Updates that neither add nor remove an entry are filtered out before dispatch. The
 * constructor hooks the client's Grid event and configuration changes, and Dispose removes both
 * before base disposal.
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
    public class CoarseLocationUpdate : Event
    {
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Reassigned by Configuration_PropertyChanged to the configuration object that raised the
        /// change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public CoarseLocationUpdate(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;

            // Hooked on the client's Grid object rather than Self; Dispose unhooks this same
            // handler.
            _corrade.Grid.CoarseLocationUpdate += OnCoarseLocationUpdate;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            _corrade.Grid.CoarseLocationUpdate -= OnCoarseLocationUpdate;
            base.Dispose(disposing);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// async void, so the three catches below are what stop a failed dispatch from escaping;
        /// such an update is simply dropped.
        /// </summary>
        private async void OnCoarseLocationUpdate(object sender, OpenMetaverse.CoarseLocationUpdateEventArgs e)
        {
            try
            {
                // Nothing changed, nothing to report: 0 new and 0 removed returns here, while 0
                // new with 1 removed, or 3 new with 0 removed, goes on to dispatch.
                if (e.NewEntries.IsEmpty && e.RemovedEntries.Count == 0)
                {
                    return;
                }

                // The raw args are passed, so assemblies see both the new and the removed entries.
                await _corrade.NotificationAssemblies.Execute("coarse", e);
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
