/*
 * Puts the bot's avatar on the ground when a forced sitground rule arrives; any other param
 * returns without acting.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Structures;
using CorradeConfiguration;
using Newtonsoft.Json;
using OpenMetaverse;
using OpenMetaverse.Types;
using Strings = Corrade.Properties.Strings;
using Corrade.Logging;

namespace Corrade.RLV.Movement
{
    public class SitGround : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves the configuration null, which the null check in Dispose allows for.
        /// </summary>
        public SitGround()
        {
        }

        public SitGround(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "sitground";

        public override BehaviourCategory Category => BehaviourCategory.Movement;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // The option may hold a number; it is parsed but does not decide whether the request runs.
            if (!rule.Param.Equals("force"))
                return;
            double.TryParse(rule.Option, NumberStyles.Float, Utils.EnUsCulture,
                    out var height);

            // Unlike the forced sit behaviour, no Stand is sent first and no animations are
            // stopped before this request.
            _corrade.Self.SitOnGround();
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                // Removes the subscription so the configuration stops referencing this behaviour.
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
