/*
 * Replies to the "versionnum" RLV behaviour by saying a fixed version number in chat on the
 * channel that the rule names. The rule's Param carries the channel, and nothing is sent when it
 * is not a usable channel. Configuration is tracked through PropertyChanged as in the other
 * version behaviours, though the reply never reads it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Corrade.Structures;
using OpenMetaverse;

namespace Corrade.RLV.Version
{
    public class VersionNum : RLV.Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Holds the Corrade instance through its GridClient type, which is all Manifest needs to
        /// reach Self.Chat.
        /// </summary>
        private readonly GridClient _corrade;

        private CorradeConfiguration.CorradeConfiguration _configuration;

        private global::Corrade.Logging.Log _log;

        public VersionNum()
        {
        }
        public VersionNum(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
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

        public override string Name => "versionnum";
        public override BehaviourCategory Category => BehaviourCategory.Version;

        public override async Task Manifest(string message, RLVRule rule, OpenMetaverse.UUID senderID)
        {
            Int32 channel;
            // Param must parse as an integer under en-US culture and be at least 1, so "2222"
            // replies on channel 2222 while "0", "-5" or "abc" return without chatting.
            if (!Int32.TryParse(rule.Param, NumberStyles.Integer,
                OpenMetaverse.Types.Utils.EnUsCulture, out channel) || channel < 1)
            {
                return;
            }
            _corrade.Self.Chat("1230100", channel, OpenMetaverse.ChatType.Normal);
        }

        private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }
    }
}
