/*
 * Turns an animations-changed event into a notification payload. ExecuteNotification serializes
 * the animation list into a CSV value and raises NotificationData with a dictionary that carries
 * the name under both "type" and "notification". The constructor subscribes to the configuration's
 * PropertyChanged so the stored configuration follows the sender, and Dispose unsubscribes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Notifications.Appearance
{
    public sealed class Animation : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Logging.Log _log;

        /// <summary>
        /// This constructor leaves every field unset, so no configuration handler is attached.
        /// </summary>
        public Animation()
        {
        }

        public Animation(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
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
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "animation";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // args[0] must be an AnimationsChangedEventArgs; any other type throws
            // InvalidCastException.
            var data = (AnimationsChangedEventArgs) args[0];

            var data_dictionary = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {
                    "animation", new CSV(ScriptSerializer.SerializeObject(data.Animations))
                }
            };

            // With no subscriber, the dictionary is built and then discarded.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(data_dictionary));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender replaces the stored configuration whichever property changed.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
