/*
 * Turns three kinds of sound event into notifications told apart by an entity value: a triggered
 * sound, a sound attached to an object, and a gain change on an attached sound.
 * ExecuteNotification builds the dictionary for whichever of these types the first argument has
 * and drops any other type. The configuration reference follows PropertyChanged until Dispose
 * detaches the handler.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Notifications.GridNotifications
{
    public sealed class Sound : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Sound()
        {
        }

        public Sound(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so this check guards the
            // unsubscribe.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "sound";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // Starts as null so that an argument matching no case falls through to the guard
            // below.
            Dictionary<string, object> notificationData = null;
            switch (args[0])
            {
                // Gain is formatted with the en-US culture, so a gain of 0.5 reads 0.5 rather than
                // 0,5 under any host culture; only the trigger case adds the parent ID.
                case SoundTriggerEventArgs sound:
                    notificationData = new Dictionary<string, object>
                    {
                        {"type", Name},
                        {"notification", Name},
                        {"entity", "trigger"},
                        {"item", sound.ObjectID},
                        {"owner", sound.OwnerID},
                        {"region", sound.Simulator.Name},
                        {"asset", sound.SoundID},
                        {"gain", sound.Gain.ToString(Utils.EnUsCulture)},
                        {"parent", sound.ParentID}
                    };
                    break;
                // Attached sounds report their flags through the enum's ToString instead of a
                // parent ID.
                case AttachedSoundEventArgs sound:
                    notificationData = new Dictionary<string, object>
                    {
                        {"type", Name},
                        {"notification", Name},
                        {"entity", "attached"},
                        {"item", sound.ObjectID},
                        {"owner", sound.OwnerID},
                        {"region", sound.Simulator.Name},
                        {"asset", sound.SoundID},
                        {"gain", sound.Gain.ToString(Utils.EnUsCulture)},
                        {"flags", sound.Flags.ToString()}
                    };
                    break;
                // A gain change carries only the object, region and new gain, so no owner or asset
                // keys appear for this entity.
                case AttachedSoundGainChangeEventArgs sound:
                    notificationData = new Dictionary<string, object>
                    {
                        {"type", Name},
                        {"notification", Name},
                        {"entity", "gain"},
                        {"item", sound.ObjectID},
                        {"region", sound.Simulator.Name},
                        {"gain", sound.Gain.ToString(Utils.EnUsCulture)}
                    };
                    break;
            }

            // Skips arguments of any other type without raising a notification.
            if (notificationData is null) return;

            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Replaces the stored configuration with the sender; a sender of another type makes
            // the cast throw.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
