/*
 * Replies on a chat channel with the behaviours of those stored RLV rules that the requesting
 * object set. The reply can be narrowed by a substring filter and joined with a chosen separator.
 * The param gives the channel, and the option has the form filter;separator, where each part is
 * optional.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Structures;
using CorradeConfiguration;
using Newtonsoft.Json;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Logging;
using Strings = Corrade.Properties.Strings;

namespace Corrade.RLV.Restrictions
{
    public class GetStatus : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetStatus()
        {
        }

        public GetStatus(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "getstatus";

        public override BehaviourCategory Category => BehaviourCategory.Restrictions;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // The channel must be an en-US integer of at least 1, otherwise nothing is said.
            if (!int.TryParse(rule.Param, NumberStyles.Integer, Utils.EnUsCulture, out var channel) || channel < 1)
                return;

            var delimiter = @"/";
            var filter = string.Empty;
            if (!string.IsNullOrEmpty(rule.Option))
            {
                var options = rule.Option.Split(@";".ToCharArray());
                if (options.Length > 1 && !options[1].Length.Equals(0))
                    delimiter = options[1][..1];
                if (options.Length > 0 && !options[0].Length.Equals(0))
                    filter = options[0].ToLowerInvariant();
            }

            var responseBuilder = new StringBuilder();
            // Each match is prefixed with the separator. Given rules "detach" and "sendim" from
            // the sender, option "send;|" yields "|sendim" and no option yields "/detach/sendim".
            // With no matches, an empty message is said.
            foreach (var RLVrule in _corrade.RLVRules.Where(
                         RLVrule => RLVrule.ObjectUUID.Equals(senderID) && RLVrule.Behaviour.Contains(filter)))
                responseBuilder.AppendFormat("{0}{1}", delimiter, RLVrule.Behaviour);
            _corrade.Self.Chat(responseBuilder.ToString(), channel, ChatType.Normal);
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Takes the configuration that raised the event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
