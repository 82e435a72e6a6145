/*
 * Handles a direct message from an agent by redispatching it under the SessionSend kind with the
 * resource string for "message" as an extra argument. Whatever handler is registered for
 * SessionSend then does the work; if none exists, the dispatcher logs an error.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Dialogs
{
    public class MessageFromAgent : Dialog
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public MessageFromAgent(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            // Subscribe for configuration change.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override InstantMessageDialog Type => InstantMessageDialog.MessageFromAgent;

        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            // The extra string reaches the SessionSend handler through the params arguments of
            // Execute.
            await _corrade.DialogAssemblies.Execute(InstantMessageDialog.SessionSend, e, Strings.message);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
