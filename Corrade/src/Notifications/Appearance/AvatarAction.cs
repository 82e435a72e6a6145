/*
 * Converts an AvatarActionUpdate into a notification payload holding the animations as CSV plus
 * position, region, rotation and velocity, then raises NotificationData. No lookup is awaited, so
 * the method completes synchronously despite being async. It follows configuration changes through
 * PropertyChanged and unsubscribes on Dispose.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Notifications.Appearance
{
    public sealed class AvatarAction : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Logging.Log _log;

        public AvatarAction()
        {
        }

        public AvatarAction(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check matters because the parameterless constructor leaves _configuration
            // null.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "avataraction";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // args[0] must be an AvatarActionUpdate, or the cast throws.
            var data = (AvatarActionUpdate) args[0];

            // Position, rotation and velocity go in unconverted, so their text form depends on how
            // the consumer formats them.
            var data_dictionary = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {
                    "action", new CSV(data.Animations)
                },
                {
                    "position", data.Position
                },
                {
                    "region", data.Region
                },
                {
                    "rotation", data.Rotation
                },
                {
                    "velocity", data.Velocity
                }
            };

            // With no subscriber, the payload is built and discarded.
            NotificationData?.Invoke(this,
                new NotificationDataEventArgs(data_dictionary));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender replaces the stored configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
