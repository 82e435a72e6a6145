/*
 * Handles an accepted inventory offer by handing the same message back to the dispatcher under the
 * TaskInventoryAccepted kind, so whichever handler is registered for that kind does the work. If
 * none is registered, the dispatcher logs an error and nothing else happens.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Dialogs
{
    public class InventoryAccepted : Dialog
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public InventoryAccepted(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override InstantMessageDialog Type => InstantMessageDialog.InventoryAccepted;

        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            // No extra arguments are passed on; only the original message arguments travel to the
            // other handler.
            await _corrade.DialogAssemblies.Execute(InstantMessageDialog.TaskInventoryAccepted, e);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }  
}
