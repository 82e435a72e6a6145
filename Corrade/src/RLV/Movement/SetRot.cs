/*
 * Turns the bot's avatar to a heading derived from an angle in radians when a forced setrot rule
 * arrives. Manifest validates the rule and then converts the angle into the heading given to the
 * movement update.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Structures;
using CorradeConfiguration;
using Newtonsoft.Json;
using OpenMetaverse;
using OpenMetaverse.Types;
using Strings = Corrade.Properties.Strings;

namespace Corrade.RLV.Movement
{
    public class SetRot : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public SetRot()
        {
        }

        public SetRot(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "setrot";

        public override BehaviourCategory Category => BehaviourCategory.Movement;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // Needs param "force" and an option that parses as an en-US double; if either fails,
            // the avatar's facing is left unchanged.
            if (!rule.Param.Equals("force") || !double.TryParse(rule.Option, NumberStyles.Float, Utils.EnUsCulture,
                    out var rotation))
                return;

            // The heading is π/2 minus the given angle. An option of 0 gives a heading of about
            // 1.5708, and an option of 1.5708 gives 0, so a larger option lowers the heading.
            _corrade.Self.Movement.UpdateFromHeading((Math.PI / 2) - rotation, true);
        }

        /// <summary>
        /// Detaches the configuration handler; the null check covers instances built with the
        /// parameterless constructor.
        /// </summary>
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
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
