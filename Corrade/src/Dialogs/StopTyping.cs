/*
 * Handles a stop-typing message by handing the unchanged event to the StartTyping handler through
 * DialogAssemblies, which gives the same sender caching and typing notification. Because the event
 * args are not altered, the dialog type inside them is whatever arrived.
 */
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using Corrade.Constants;
using CorradeConfiguration;
using Logging = Corrade.Logging;

namespace Corrade.Dialogs
{
    public class StopTyping : Dialog
    {
        private readonly Corrade _corrade;
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public StopTyping(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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

        public override InstantMessageDialog Type => InstantMessageDialog.StopTyping;

        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            // StartTyping's Execute ignores args and supplies the same string itself, so this
            // argument does not change the outcome.
            await _corrade.DialogAssemblies.Execute(InstantMessageDialog.StartTyping, e, Properties.Strings.message);
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
