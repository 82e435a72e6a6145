/*
 * Forwards a tracked terse object update as a notification with the object's ID, entity kind,
 * position, rotation and region. ExecuteNotification casts its first argument to TerseUpdate and
 * copies its fields into the payload unchanged, then raises NotificationData once. The
 * configuration handler keeps the stored configuration current, and Dispose detaches it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Tracking;

namespace Corrade.Notifications.Simulator
{
    public sealed class Terse : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Logging.Log _log;

        public Terse()
        {
        }

        public Terse(Corrade corrade,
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

        public override string Name => "terse";

        /// <summary>
        /// The null check allows disposing an instance built by the parameterless constructor,
        /// where no handler was attached.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// No filtering happens here, so every update passed in produces exactly one event.
        /// </summary>
        protected override async Task ExecuteNotification(params object[] args)
        {
            var update = (TerseUpdate)args[0];
            var data = new Dictionary<string, object>
            {
                { "type", Name },
                { "notification", Name },
                { "id", update.ID },
                { "entity", update.Entity },
                { "position", update.Position },
                { "rotation", update.Rotation },
                { "region", update.Region }
            };
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        /// <summary>
        /// Replaces the stored configuration with the instance that raised the change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
