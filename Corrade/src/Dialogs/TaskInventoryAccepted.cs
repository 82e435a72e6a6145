/*
 * Raises an inventory notification for a TaskInventoryAccepted message, and is also the target the
 * declined handler forwards to. Unlike the typing handlers, it does not add the sender to
 * AgentCache. Cancellation, disposal and null-reference failures from the notification step are
 * swallowed. The configuration field follows PropertyChanged to the newest instance.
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
    public class TaskInventoryAccepted : Dialog
    {
        private readonly Corrade _corrade;
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public TaskInventoryAccepted(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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

        public override InstantMessageDialog Type => InstantMessageDialog.TaskInventoryAccepted;

        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            try
            {
                // Only the event is passed on; any args supplied by a forwarding handler are not
                // used.
                await _corrade.NotificationAssemblies.Execute("inventory", e);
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
