/*
 * Replies to "versionnumbl" with the same fixed version number as "versionnum", followed by the
 * comma-joined list of behaviours blacklisted in the configuration. The channel comes from the
 * rule's Param and must be a positive integer. Because the configuration reference is replaced on
 * every PropertyChanged event, the reply reflects the blacklist held at the moment Manifest runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Corrade.Structures;
using OpenMetaverse;

namespace Corrade.RLV.Version
{
    public class VersionNumBl : RLV.Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly GridClient _corrade;

        private CorradeConfiguration.CorradeConfiguration _configuration;

        private global::Corrade.Logging.Log _log;

        public VersionNumBl()
        {
        }
        public VersionNumBl(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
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

        public override string Name => "versionnumbl";
        public override BehaviourCategory Category => BehaviourCategory.Version;

        public override async Task Manifest(string message, RLVRule rule, OpenMetaverse.UUID senderID)
        {
            Int32 channel;
            // Same channel rule as "versionnum": "0", negative numbers or non-numeric text send
            // nothing.
            if (!Int32.TryParse(rule.Param, NumberStyles.Integer,
                OpenMetaverse.Types.Utils.EnUsCulture, out channel) || channel < 1)
            {
                return;
            }
            // With a blacklist of sendim and recvim the message is "1230100,sendim,recvim"; if
            // RLV, Blacklist or its Behaviour list is null, the single empty entry yields
            // "1230100," with a trailing comma.
            _corrade.Self.Chat(string.Join<string>(",", ["1230100", .. _configuration.RLV?.Blacklist?.Behaviour ?? [""]]),
                            channel, OpenMetaverse.ChatType.Normal);
        }

        private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }
    }
}
