/*
 * Answers the "versionnew" RLV behaviour by handing the same message, rule and sender to the
 * behaviour registered under the name "version", so both names produce the same reply. The
 * configuration reference is kept current through the PropertyChanged subscription taken in the
 * constructor and dropped in Dispose.
 */
using Corrade.Structures;
using System.Threading;
using System.Threading.Tasks;
namespace Corrade.RLV.Version
{
    public class VersionNew : RLV.Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;

        private CorradeConfiguration.CorradeConfiguration _configuration;

        private global::Corrade.Logging.Log _log;

        public VersionNew()
        {
        }
        public VersionNew(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Each change notification swaps in the configuration object that raised it, and
            // unsubscribing in Dispose stops the configuration from calling back into a disposed
            // behaviour.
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

        public override string Name => "versionnew";
        public override BehaviourCategory Category => BehaviourCategory.Version;

        public override async Task Manifest(string message, RLVRule rule, OpenMetaverse.UUID senderID)
        {
            // Awaited so that a failure in the "version" behaviour reaches the caller of this
            // Manifest.
            await _corrade.BehaviourAssemblies.Manifest("version", message, rule, senderID);
        }

        private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }
    }
}
