/*
 * Reports a particle system seen on a primitive as a notification carrying the region, the
 * primitive's ID and the system rendered by ToLSL. ExecuteNotification expects the simulator, the
 * primitive and the particle system as its first three arguments, in that order. It raises
 * NotificationData once the conversion completes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Notifications.Simulator
{
    public sealed class Particles : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Logging.Log _log;

        public Particles()
        {
        }

        public Particles(Corrade corrade,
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

        public override string Name => "particles";

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Because the arguments are cast by position, a caller that passes them in a different
        /// order gets an invalid cast rather than a partial payload.
        /// </summary>
        protected override async Task ExecuteNotification(params object[] args)
        {
            var simulator = (OpenMetaverse.Simulator)args[0];
            var primitive = (Primitive)args[1];
            var system = (Primitive.ParticleSystem)args[2];
            // ToLSL is awaited while the dictionary is built, so the event is raised only after
            // the particle data has been converted.
            var data = new Dictionary<string, object>
            {
                { "type", Name },
                { "notification", Name },
                { "region", simulator.Name },
                { "item", primitive.ID },
                { "data", await system.ToLSL() } 
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        /// <summary>
        /// Keeps the configuration field pointing at whichever instance raised the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
