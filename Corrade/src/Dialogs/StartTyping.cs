/*
 * Reports another avatar starting to type. The sender is cached in AgentCache, then a typing
 * notification is raised with the localized message string as an extra argument. Cancellation,
 * disposal and null-reference failures from the notification step are swallowed. The configuration
 * field follows PropertyChanged to the newest instance and is unsubscribed on disposal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using Corrade.Constants;
using CorradeConfiguration;
using Logging = Corrade.Logging;

namespace Corrade.Dialogs
{
    public class StartTyping : Dialog
    {
        private readonly Corrade _corrade;
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public StartTyping(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }
        protected override void Dispose(bool disposing)
        {
            if (_configuration != null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override InstantMessageDialog Type => InstantMessageDialog.StartTyping;

        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            // Only the notification call is guarded, so a failure while caching escapes to the
            // caller. A failed notification still leaves the sender cached.
            await _corrade.AgentCache.Add(e.IM.FromAgentName, e.IM.FromAgentID);
            try
            {
                await _corrade.NotificationAssemblies.Execute("typing", e, Properties.Strings.message);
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

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
