/*
 * Stands the bot's avatar up for a forced unsit rule. It then stops whichever signaled animations
 * appear in the Linden animation table and leaves others running.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Structures;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.RLV.Movement
{
    public class Unsit : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public Unsit()
        {
        }

        public Unsit(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "unsit";

        public override BehaviourCategory Category => BehaviourCategory.Movement;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // Any param other than "force" returns without changing posture.
            if (!rule.Param.Equals("force"))
                return;

            // Sent without first checking whether the avatar is seated.
            _corrade.Self.Stand();

            // Stop all running Linden animations.
            foreach (var signaledAnimation in _corrade.Self.SignaledAnimations.Keys)
            {
                if (!Constants.Grid.LindenAnimations.ContainsKey(signaledAnimation))
                    continue;
                _corrade.Self.AnimationStop(signaledAnimation, true);
            }
        }

        /// <summary>
        /// Detaches the configuration handler when one was attached; the parameterless constructor
        /// attaches none.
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
            // Takes the configuration that raised the event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
