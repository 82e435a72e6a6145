/*
 * Answers the RLV getoutfit query by chatting, on the channel given in the rule's parameter, which
 * wearable types the agent currently wears. Manifest reads the worn wearables once. It then
 * replies with either a single digit for one named wearable type or one digit per known type, in
 * the order of the RLV wearable type table. The configuration field is replaced by the
 * PropertyChanged handler, and Dispose unhooks that handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using CorradeConfiguration;
using Corrade.Structures;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.RLV.Inventory
{
    public class GetOutfit : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged swaps in the configuration object
        /// that raised the change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GetOutfit()
        {
        }

        public GetOutfit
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
            // The parameterless constructor leaves this field null, so without the check,
            // disposing such an instance would fail when unsubscribing.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name
        {
            get { return "getoutfit"; }
        }

        public override BehaviourCategory Category
        {
            get { return BehaviourCategory.Inventory; }
        }

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // Bail if parameter is not numerical or less than 1.
            if (!int.TryParse(rule.Param, NumberStyles.Integer, Utils.EnUsCulture, out var channel) || channel < 1)
            {
                return;
            }

            // The set holds the wearables returned by the grid lookup, queried with the services
            // timeout; every reply below is derived from it.
            var wornWearables =
                new HashSet<InventoryWearable>(global::Corrade.Grid.Inventory.GetWearables(_corrade, Constants.Corrade.servicesTimeout));

            // If no wearables are available, send an empty answer.
            if (!wornWearables.Any())
            {
                // With nothing worn the reply is an empty message rather than "0", even when the
                // option names a wearable type.
                _corrade.Self.Chat(string.Empty, channel, ChatType.Normal);
                return;
            }

            var wornStatus = new StringBuilder();

            if (!string.IsNullOrEmpty(rule.Option))
            {
                Constants.RLV.RLVWearable checkWearable;
                // An option that is not a known wearable name also yields "0", the same as a known
                // type that is not worn.
                if (Constants.RLV.RLVWearablesByName.TryGetValue(rule.Option, out checkWearable) &&
                    wornWearables.Any(o => o.WearableType == checkWearable.WearableType))
                {
                    wornStatus.Append(@"1");
                }
                else
                {
                    wornStatus.Append(@"0");
                }
            }
            else
            {
                // One slot per known wearable type, indexed like RLVWearableTypes; for example,
                // with three types where only the second is worn, the slots become "0", "1", "0"
                // and the reply is "010".
                var wearablesStatus = new string[Constants.RLV.RLVWearablesCount];
                foreach (var wearable in Enumerable.Range(0, Constants.RLV.RLVWearablesCount))
                {
                    if (wornWearables.All(
                        o => o.WearableType != Constants.RLV.RLVWearableTypes[wearable]))
                    {
                        wearablesStatus[wearable] = @"0";
                        continue;
                    }
                    wearablesStatus[wearable] = @"1";
                }

                wornStatus.Append(string.Join(string.Empty, wearablesStatus));
            }

            _corrade.Self.Chat(wornStatus.ToString(), channel, ChatType.Normal);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The cast throws if the event is raised by a sender of any other type.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
