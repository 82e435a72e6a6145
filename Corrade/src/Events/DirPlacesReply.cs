/*
 * Forwards directory replies for places to the notification assemblies under the "directory" key.
 * Unlike its siblings, it hooks the Directory object's PlacesReply event rather than a
 * Dir-prefixed one, along with configuration changes. Dispose removes both before base disposal,
 * so later replies stop reaching this instance.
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
    public class DirPlacesReply : Event
    {
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Reassigned by Configuration_PropertyChanged to the configuration object that raised the
        /// change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public DirPlacesReply(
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

            // PlacesReply here must match the event unhooked in Dispose, or the handler stays
            // attached.
            _corrade.Directory.PlacesReply += OnPlacesReply;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            _corrade.Directory.PlacesReply -= OnPlacesReply;
            base.Dispose(disposing);
        }

        /// <summary>
        /// async void, so nothing awaits it; cancellation, disposal or null-reference failures
        /// inside the dispatch are swallowed and that reply is dropped.
        /// </summary>
        private async void OnPlacesReply(object sender, PlacesReplyEventArgs e)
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
