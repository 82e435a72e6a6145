/*
 * Implements the RLV remattach behaviour by forwarding each request unchanged to the behaviour
 * registered as "detach", so remattach does whatever detach does with the same input. It keeps the
 * same configuration subscription as the other behaviours and drops it on disposal.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using CorradeConfiguration;
using Corrade.Structures;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.RLV.Inventory
{
    public class RemAttach : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public RemAttach()
        {
        }

        public RemAttach
        (
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken
        ) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Null when built with the parameterless constructor, which subscribes nothing.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name
        {
            get { return "remattach"; }
        }

        public override BehaviourCategory Category
        {
            get { return BehaviourCategory.Inventory; }
        }

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // The message, rule and sender pass through untouched, so any parsing of the rule's
            // parameter and option happens in the "detach" behaviour; awaiting it lets its
            // exceptions reach this caller.
            await _corrade.BehaviourAssemblies.Manifest("detach", message, rule, senderID);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
