/*
 * Answers a sit-id query by saying the UUID of the object the bot's avatar sits on, on the chat
 * channel given in the rule's param, or UUID.Zero when no seat is found. The avatar and its seat
 * are both looked up by local ID in the current region's object dictionaries. If either lookup
 * fails, the reply is the zero UUID.
 */
using System;
using System.ComponentModel;
using System.Globalization;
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

namespace Corrade.RLV.Movement
{
    public class GetSitId : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        /// <summary>
        /// Not readonly-constrained like the token and client reference; assigned once in the
        /// constructor.
        /// </summary>
        private Log _log;

        public GetSitId()
        {
        }

        public GetSitId(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "getsitid";

        public override BehaviourCategory Category => BehaviourCategory.Movement;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // The param must parse as an en-US integer of at least 1. For example, "1234" replies
            // on channel 1234, while "0", "-3" or "abc" end the request with no reply.
            if (!int.TryParse(rule.Param, NumberStyles.Integer, Utils.EnUsCulture, out var channel) || channel < 1)
                return;

            var lookup = _corrade.Network.CurrentSim.ObjectsAvatars.TryGetValue(_corrade.Self.LocalID, out var avatar);
            // A ParentID of 0 means the avatar is not a child of any object, so an unseated avatar
            // falls through to the zero reply.
            if (lookup && !avatar.ParentID.Equals(0))
            {
                lookup =
                    _corrade.Network.CurrentSim.ObjectsPrimitives.TryGetValue(avatar.ParentID, out var primitive);
                if (lookup)
                {
                    _corrade.Self.Chat(primitive.ID.ToString(), channel, ChatType.Normal);
                    return;
                }
            }

            // Reached when the avatar is missing from the dictionary, is not seated, or its seat
            // primitive is not in the dictionary.
            _corrade.Self.Chat(UUID.Zero.ToString(), channel, ChatType.Normal);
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
