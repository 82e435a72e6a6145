/*
 * Relays a mean collision reported by the simulator as a notification that names the aggressor,
 * the victim, the kind of collision and its magnitude. ExecuteNotification casts its first
 * argument to the collision event arguments and raises NotificationData once. The constructor
 * subscribes to configuration changes and Dispose unsubscribes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using System.ComponentModel;

namespace Corrade.Notifications.Simulator
{
    public sealed class Collision : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Logging.Log _log;

        public Collision()
        {
        }

        public Collision(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "collision";

        /// <summary>
        /// The null check lets Dispose run on an instance made with the parameterless constructor,
        /// where no handler was ever attached.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            var meanCollision = (MeanCollisionEventArgs)args[0];
            // Magnitude is formatted with the en-US culture, so the decimal separator is a point
            // whatever the host locale: 12.5 is sent as 12.5, never 12,5. The collision type is
            // sent as its enum member name.
            var data = new Dictionary<string, object>
            {
                { "type", Name },
                { "notification", Name },
                { "aggressor", meanCollision.Aggressor },
                { "magnitude", meanCollision.Magnitude.ToString(Utils.EnUsCulture) },
                { "entity", meanCollision.Type.ToString() },
                { "victim", meanCollision.Victim }
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
