/*
 * Answers an RLV getattach query by chatting which attachment points are in use, on the channel
 * given as the rule's parameter. The current attachments are fetched once and reduced to a set of
 * their points. If the rule's option names a single known point, that one point is tested and the
 * reply is "1" or "0". Otherwise every known RLV point is tested in a fixed order, building a
 * string of ones and zeros. A channel that fails to parse, or is below 1, gets no reply at all,
 * while having no attachments yields an empty message.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Structures;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.RLV.Inventory
{
    public class GetAttach : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GetAttach()
        {
        }

        public GetAttach(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade,
            configuration,
            log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Each configuration change replaces _configuration with the object that raised the
            // event; Dispose removes this handler again.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check covers instances built by the parameterless constructor, which never
            // set _configuration.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "getattach";

        public override BehaviourCategory Category => BehaviourCategory.Inventory;
        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // The parameter is parsed with Utils.EnUsCulture and must be at least 1; for example
            // "0" or "abc" makes the behaviour return silently without chatting.
            if (!int.TryParse(rule.Param, NumberStyles.Integer, Utils.EnUsCulture, out var channel) || channel < 1)
                return;
            var attachments = Grid.Inventory.GetAttachments(_corrade, Constants.Corrade.servicesTimeout);
            // Materialised once, so the emptiness check and the point projection below work on the
            // same snapshot.
            var enumerable = attachments.ToList();
            if (!enumerable.Any())
            {
                _corrade.Self.Chat(string.Empty, channel, ChatType.Normal);
                return;
            }
            // The set collapses several items worn on the same point into one entry and gives
            // direct membership checks for each point tested below.
            var attachmentPoints = new HashSet<AttachmentPoint>(enumerable.Select(
                attachmentPoint => attachmentPoint.Item3));
            var data = new StringBuilder();
            const string trueValue = "1";
            const string falseValue = "0";
            if (!string.IsNullOrEmpty(rule.Option))
            {
                // An option that is not a known RLV point name answers "0", just as a known point
                // with nothing attached does.
                var found = Constants.RLV.RLVAttachmentsByName.TryGetValue(rule.Option, out var rlvAttachment);
                if (found && attachmentPoints.Contains(rlvAttachment.AttachmentPoint))
                {
                    data.Append(trueValue);
                }
                else
                {
                    data.Append(falseValue);
                }
            }
            else
            {
                // One character per known point, in the order of Constants.RLV.RLVAttachmentPoints, so
                // the reply is always RLVAttachmentsCount characters long.
                var reply = new string[Constants.RLV.RLVAttachmentsCount];
                foreach (var i in Enumerable.Range(0, Constants.RLV.RLVAttachmentsCount))
                {
                    // The flag is true when the point is absent from the set, so absent points
                    // become "0" and occupied points "1"; for example, if only the third known
                    // point is worn, the reply starts 001 and continues with zeros.
                    var hasAttachment = !attachmentPoints.Contains(Constants.RLV.RLVAttachmentPoints[i]);
                    if (hasAttachment)
                    {
                        reply[i] = falseValue;
                        continue;
                    }

                    reply[i] = trueValue;
                }
                data.Append(string.Join("",reply));
            }
            _corrade.Self.Chat(data.ToString(), channel,
                ChatType.Normal);
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The sender is cast directly, so this handler expects events raised by a
            // CorradeConfiguration object.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
