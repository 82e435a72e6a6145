/*
 * Treats a TaskInventoryDeclined message like an accepted one by forwarding the unchanged event to
 * the TaskInventoryAccepted handler through DialogAssemblies. The result is the same inventory
 * notification, and the dialog type inside the event stays as it arrived.
 */
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;
using Corrade.Constants;
using CorradeConfiguration;
using Logging = Corrade.Logging;

namespace Corrade.Dialogs
{
    public class TaskInventoryDeclined : Dialog
    {
        private readonly Corrade _corrade;
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public TaskInventoryDeclined(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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

        public override InstantMessageDialog Type => InstantMessageDialog.TaskInventoryDeclined;

        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            // No extra arguments are forwarded; the accepted handler's Execute would ignore them
            // anyway.
            await _corrade.DialogAssemblies.Execute(InstantMessageDialog.TaskInventoryAccepted, e);
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
