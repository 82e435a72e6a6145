/*
 * Replies on the channel named in the param with the behaviours of every stored RLV rule,
 * whichever object set it. An optional substring filter narrows the list. The option takes the
 * form filter;separator, each part optional, with "/" as the default separator.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Structures;
using CorradeConfiguration;
using Newtonsoft.Json;
using OpenMetaverse;
using OpenMetaverse.Types;
using Strings = Corrade.Properties.Strings;
using Corrade.Logging;

namespace Corrade.RLV.Restrictions
{
    public class GetStatusAll : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetStatusAll()
        {
        }

        public GetStatusAll(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "getstatusall";

        public override BehaviourCategory Category => BehaviourCategory.Restrictions;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // A param below 1, or one that is not an en-US integer, ends the request silently.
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
            // Rules from all objects are listed. With "detach" set by one object and "sendim" by
            // another, an empty option yields "/detach/sendim"; with no stored rules, an empty
            // message is said.
            foreach (var RLVrule in _corrade.RLVRules.Where(RLVrule => RLVrule.Behaviour.Contains(filter)))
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
            // Takes whichever configuration raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
