/*
 * Builds notifications about the agent's own state. AO, Balance, Camera, Economy, Effect and RLV
 * each take the first argument of ExecuteNotification, map it into a string-keyed dictionary and
 * raise NotificationData with it. Camera and Effect choose the dictionary's shape with a type
 * switch on that argument; the other four cast it directly and throw on a mismatch. Numbers are
 * formatted with Utils.EnUsCulture, so their text does not depend on the host's locale. As
 * elsewhere, each instance follows the latest configuration object through PropertyChanged and
 * detaches that handler in Dispose.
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
using OpenMetaverse.Types;

namespace Corrade.Notifications.Self
{
    public sealed class AO : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        /// <summary>
        /// Leaves the configuration null; Dispose checks for that before unsubscribing.
        /// </summary>
        public AO()
        {
        }

        /// <summary>
        /// The configuration is dereferenced for the subscription, so passing null throws here.
        /// </summary>
        public AO(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Stays "AO" in upper case because it is not passed through ToLowerInvariant.
        /// </summary>
        public override string Name => nameof(AO);

        protected override void Dispose(bool disposing)
        {
            // Detached first, so no further configuration change reaches this instance during or
            // after base disposal.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // The whole AOEventArgs object is handed to CSV under "event"; how it becomes text is
            // left to the CSV type.
            var aoEventArgs = (AOEventArgs)args[0];
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"event", new CSV(aoEventArgs)}
            };
            // Send the notification.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }

    public sealed class Balance : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Balance()
        {
        }

        /// <summary>
        /// Stores the dependencies after the base constructor has run with the same values.
        /// </summary>
        public Balance(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Yields "balance".
        /// </summary>
        public override string Name => nameof(Balance).ToLowerInvariant();

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // Only BalanceEventArgs is accepted. Balance is formatted with the en-US culture, so
            // the host's regional settings do not change the text.
            var balanceEventArgs = (BalanceEventArgs)args[0];
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {
                    "balance",
                    balanceEventArgs.Balance.ToString(Utils.EnUsCulture)
                }
            };
            // Send the notification.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender replaces the stored configuration; an object of another type makes the
            // cast throw.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }

    public sealed class Camera : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Camera()
        {
        }

        public Camera(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Yields "camera".
        /// </summary>
        public override string Name => nameof(Camera).ToLowerInvariant();

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // Only CameraConstraintEventArgs produces a dictionary, with "action" set to
            // "constraint" and the event's ToString text under "data". Any other argument type
            // leaves notificationData null, and that value is what the next step passes on.
            var notificationData = args[0] switch
            {
                CameraConstraintEventArgs cameraConstraintEventArgs => new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"action", "constraint"},
                    {
                        "data", cameraConstraintEventArgs.ToString()
                    }
                },
                _ => null
            };

            // Send the notification.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }

    public sealed class Economy : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Economy()
        {
        }

        public Economy(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Yields "economy".
        /// </summary>
        public override string Name => nameof(Economy).ToLowerInvariant();

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // The direct cast accepts only MoneyBalanceReplyEventArgs. Balance, MetersCommitted,
            // MetersCredit and the amount are formatted with en-US culture, and Success becomes
            // its ToString text. TransactionInfo supplies DestID as "target", SourceID as "source"
            // and the transaction type serialized by ScriptSerializer, so a null TransactionInfo
            // throws NullReferenceException.
            var moneyBalanceReplyEventArgs = (MoneyBalanceReplyEventArgs)args[0];

            // Assemble the notification.
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {
                    "balance",
                    moneyBalanceReplyEventArgs.Balance.ToString(Utils.EnUsCulture)
                },
                {
                    "description",
                    moneyBalanceReplyEventArgs.Description
                },
                {
                    "committed",
                    moneyBalanceReplyEventArgs.MetersCommitted.ToString(Utils.EnUsCulture)
                },
                {
                    "credit",
                    moneyBalanceReplyEventArgs.MetersCredit.ToString(Utils.EnUsCulture)
                },
                {
                    "success",
                    moneyBalanceReplyEventArgs.Success.ToString()
                },
                {
                    "id",
                    moneyBalanceReplyEventArgs.TransactionID
                },
                {
                    "amount",
                    moneyBalanceReplyEventArgs.TransactionInfo.Amount.ToString(Utils.EnUsCulture)
                },
                {
                    "target",
                    moneyBalanceReplyEventArgs.TransactionInfo.DestID
                },
                {
                    "source",
                    moneyBalanceReplyEventArgs.TransactionInfo.SourceID
                },
                {
                    "transaction",
                    ScriptSerializer.SerializeObject(moneyBalanceReplyEventArgs.TransactionInfo.TransactionType)
                }
            };

            // Send the notification.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Swaps in the sender as the current configuration.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }

    public sealed class Effect : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Effect()
        {
        }

        public Effect(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Yields "effect".
        /// </summary>
        public override string Name => nameof(Effect).ToLowerInvariant();

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // Three event types map onto one shared set of keys. They differ in which property
            // fills "effect" (Type, PointType or LookType) and in the "action" tag, which is
            // generic, point or look, so consumers tell them apart by "action". Duration uses
            // en-US formatting, and the target position is sent as its ToString text.
            var notificationData = args[0] switch
            {
                ViewerEffectEventArgs viewerEffectEventArgs => new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"region", viewerEffectEventArgs.Simulator.Name},
                    {
                        "effect", viewerEffectEventArgs.Type.ToString()
                    },
                    {"source", viewerEffectEventArgs.SourceID},
                    {
                        "target", viewerEffectEventArgs.TargetID
                    },
                    {
                        "position", viewerEffectEventArgs.TargetPosition.ToString()
                    },
                    {
                        "duration", viewerEffectEventArgs.Duration.ToString(Utils.EnUsCulture)
                    },
                    {"id", viewerEffectEventArgs.EffectID},
                    {"action", "generic"}
                },
                ViewerEffectPointAtEventArgs viewerEffectPointAtEventArgs => new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"region", viewerEffectPointAtEventArgs.Simulator.Name},
                    {
                        "effect", viewerEffectPointAtEventArgs.PointType.ToString()
                    },
                    {"source", viewerEffectPointAtEventArgs.SourceID},
                    {
                        "target", viewerEffectPointAtEventArgs.TargetID
                    },
                    {
                        "position", viewerEffectPointAtEventArgs.TargetPosition.ToString()
                    },
                    {
                        "duration", viewerEffectPointAtEventArgs.Duration.ToString(Utils.EnUsCulture)
                    },
                    {"id", viewerEffectPointAtEventArgs.EffectID},
                    {"action", "point"}
                },
                ViewerEffectLookAtEventArgs viewerEffectLookAtEventArgs => new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"region", viewerEffectLookAtEventArgs.Simulator.Name},
                    {
                        "effect", viewerEffectLookAtEventArgs.LookType.ToString()
                    },
                    {"source", viewerEffectLookAtEventArgs.SourceID},
                    {
                        "target", viewerEffectLookAtEventArgs.TargetID
                    },
                    {
                        "position", viewerEffectLookAtEventArgs.TargetPosition.ToString()
                    },
                    {
                        "duration", viewerEffectLookAtEventArgs.Duration.ToString(Utils.EnUsCulture)
                    },
                    {"id", viewerEffectLookAtEventArgs.EffectID},
                    {"action", "look"}
                },
                _ => null
            };
            // Any other argument type yields null here, and returning drops the event without
            // raising NotificationData.
            if (notificationData == null)
                return;

            // Send the notification.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }

    public sealed class RLV : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public RLV()
        {
        }

        public RLV(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Stays "RLV", because it is not lowercased.
        /// </summary>
        public override string Name => nameof(RLV);

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // Only ChatEventArgs is accepted. The chat message is rendered by
            // RLVParser.RLVToString and wrapped in CSV under "RLV", while Position is stored as
            // the raw value rather than as text.
            var chatEventArgs = (ChatEventArgs)args[0];
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {
                    "name", chatEventArgs.FromName
                },
                {"item", chatEventArgs.SourceID},
                {"position", chatEventArgs.Position},
                {"RLV", new CSV(global::Corrade.RLV.RLVParser.RLVToString(chatEventArgs.Message))}
            };
            // Send the notification.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
