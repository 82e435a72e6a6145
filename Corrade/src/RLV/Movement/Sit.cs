/*
 * Makes the bot sit on a given object for a forced sit rule, after standing up and stopping
 * running Linden animations. Manifest finds the target, subscribes to the sit response and alert
 * events, sends the sit request, and waits until either event fires or sixty seconds pass. Both
 * handlers are removed after the wait whatever the outcome, and the final Sit is sent only when an
 * event came first.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Structures;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.RLV.Movement
{
    public class Sit : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public Sit()
        {
        }

        public Sit(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "sit";

        public override BehaviourCategory Category => BehaviourCategory.Movement;

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // The option must be a non-zero UUID; a malformed option or UUID.Zero ends the request
            // before any lookup.
            if (!rule.Param.Equals("force") || !UUID.TryParse(rule.Option, out var targetID) ||
                targetID.Equals(UUID.Zero))
                return;

            // Find target primitive.
            (bool succeeded, Primitive targetPrimitive) = await Grid.Services.FindPrimitive(_corrade,
                targetID.ToString(), 96f, Constants.Corrade.servicesTimeout, _cancellationToken);
            // When the target is not found, the request ends before the avatar is made to stand.
            if (!succeeded) return;

            // Settled by whichever comes first: either event handler sets true and the timeout
            // sets false. Because TrySetResult is used, later attempts do nothing.
            var taskCompletionSource = new TaskCompletionSource<bool>();

            void RejectSitCallback(object sender, AvatarSitResponseEventArgs args)
            {
                taskCompletionSource.TrySetResult(true);
            }

            void AlertMessageCallback(object sender, AlertMessageEventArgs args)
            {
                taskCompletionSource.TrySetResult(true);
            }

            // Stand if already sitting.
            if (_corrade.Self.Movement.SitOnGround || !_corrade.Self.SittingOn.Equals(0))
                _corrade.Self.Stand();

            // Stop all running Linden animations.
            foreach (var signaledAnimation in _corrade.Self.SignaledAnimations.Keys)
            {
                // Only animations listed in the Linden animation table are stopped; any other
                // signaled animation keeps playing.
                if (!Constants.Grid.LindenAnimations.ContainsKey(signaledAnimation))
                    continue;
                _corrade.Self.AnimationStop(signaledAnimation, true);
            }

            // Hook up sit callback.
            _corrade.Self.AvatarSitResponse += RejectSitCallback;
            // Both handlers are attached before RequestSit goes out, so a reply that comes back at
            // once is still caught.
            _corrade.Self.AlertMessage += AlertMessageCallback;

            // Wait for sit to succeed or fail.
            Task.Delay(60000, _cancellationToken)
                .ContinueWith(tsk => taskCompletionSource.TrySetResult(false), CancellationToken.None);
            // The sixty-second delay is already running. If the cancellation token fires, the
            // delay ends early and the continuation still runs, so the wait finishes with false
            // instead of hanging.
            _corrade.Self.RequestSit(targetPrimitive.ID, Vector3.Zero);
            var answered = await taskCompletionSource.Task;
            // Handlers are removed right after the wait, so repeated sit requests do not
            // accumulate subscriptions on the client.
            _corrade.Self.AvatarSitResponse -= RejectSitCallback;
            _corrade.Self.AlertMessage -= AlertMessageCallback;

            // Now sit, on the seat the region answered with.
            if (answered) _corrade.Self.Sit();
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
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
