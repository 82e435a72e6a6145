/*
 * Forwards every viewer effect the client reports to the notification system as an "effect"
 * notification, passing the event arguments unchanged. The subscription is made in the constructor
 * and removed in Dispose. Cancellation, disposal and null-reference exceptions from the
 * notification are swallowed so they do not escape the async event handler.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Corrade.Events;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events
{
    public class ViewerEffect : Event
    {
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public ViewerEffect(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            // Subscribe for configuration change.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
            // Stays subscribed until Dispose removes this handler.
            _corrade.Avatars.ViewerEffect += OnViewerEffect;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            _corrade.Avatars.ViewerEffect -= OnViewerEffect;
            base.Dispose(disposing);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private async void OnViewerEffect(object sender, ViewerEffectEventArgs e)
        {
            try
            {
                // The raw event arguments go to the notification handlers without filtering.
                await _corrade.NotificationAssemblies.Execute("effect", e);
            }
            catch (OperationCanceledException)
            {
                // If the operation is cancelled, then bail.
            }
            catch (ObjectDisposedException)
            {
            }
            catch (NullReferenceException)
            {
                // Null values for the arguments to the event can occur here.
            }
        }
    }
}
