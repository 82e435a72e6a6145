/*
 * Turns script-related events into flat notification dictionaries. Control, Dialog, Permission,
 * Preload and URL each cast the first argument given to ExecuteNotification to one event or
 * tracking type, copy its fields under fixed string keys and raise NotificationData with the
 * result. Every dictionary carries "type" and "notification", both set to the class's Name, so a
 * consumer can route it without inspecting the other keys. Each class also keeps its own
 * configuration reference current: the constructor subscribes to PropertyChanged, the handler
 * swaps in the sender, and Dispose detaches that handler before handing over to the base class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Notifications.Scripts
{
    public sealed class Control : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        /// <summary>
        /// Leaves every field at its default, so _configuration stays null and Dispose has to skip
        /// the unsubscribe for instances built this way.
        /// </summary>
        public Control()
        {
        }

        /// <summary>
        /// Passes the same dependencies to the base class and keeps local copies. The configuration
        /// must not be null, because PropertyChanged is subscribed to at once and a null reference
        /// would throw here.
        /// </summary>
        public Control(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Keeps _configuration pointing at whatever object last raised PropertyChanged; the
            // matching removal happens in Dispose.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Yields "control"; the same text fills both "type" and "notification" in every dictionary
        /// this class sends.
        /// </summary>
        public override string Name => nameof(Control).ToLowerInvariant();

        protected override void Dispose(bool disposing)
        {
            // Null when the parameterless constructor was used. The handler is removed before base
            // disposal, so later change events no longer reach this instance.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // Expects a ScriptControlEventArgs at index 0. An empty argument array throws
            // IndexOutOfRangeException, and any other type throws InvalidCastException before
            // anything is sent.
            var scriptControlEventArgs = (ScriptControlEventArgs)args[0];
            // Controls is serialized with ScriptSerializer, while Pass and Take are sent as their
            // ToString text.
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {
                    "controls", ScriptSerializer.SerializeObject(scriptControlEventArgs.Controls)
                },
                {
                    "pass", scriptControlEventArgs.Pass.ToString()
                },
                {
                    "take", scriptControlEventArgs.Take.ToString()
                }
            };
            // Send the notification.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Assumes the sender is the configuration object; the unchecked cast throws
            // InvalidCastException otherwise.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }

    public sealed class Dialog : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Dialog()
        {
        }

        /// <summary>
        /// Same wiring as the other notification classes: base construction first, then local
        /// copies, then the PropertyChanged subscription.
        /// </summary>
        public Dialog(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Yields "dialog".
        /// </summary>
        public override string Name => nameof(Dialog).ToLowerInvariant();

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // Expects a Tracking.ScriptDialog at index 0. Its AgentID is reported under "owner",
            // its ID under "id" and its Item under "item".
            var data = (Tracking.ScriptDialog)args[0];
            // Button is first serialized by ScriptSerializer and the result wrapped in CSV, and
            // Channel becomes its ToString text. Message, Name and the first and last names are
            // stored as they come.
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {
                    "owner", data.AgentID
                },
                {
                    "item", data.Item
                },
                {
                    "firstname", data.FirstName
                },
                {
                    "lastname", data.LastName
                },
                {
                    "message", data.Message
                },
                {
                    "channel", data.Channel.ToString()
                },
                {
                    "name", data.Name
                },
                {
                    "button", new CSV(ScriptSerializer.SerializeObject(data.Button))
                },
                {
                    "id", data.ID
                }
            };
            // The null-conditional invoke makes the call a no-op when no handler is attached;
            // nothing here waits on the handlers.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }

    public sealed class Permission : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Permission()
        {
        }

        /// <summary>
        /// Configuration is dereferenced for the subscription, so it must not be null.
        /// </summary>
        public Permission(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Yields "permission".
        /// </summary>
        public override string Name => nameof(Permission).ToLowerInvariant();

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // The cast accepts only a Tracking.ScriptPermissionRequest; a mismatched argument
            // throws before the dictionary is built.
            var screenPermissionRequest = (Tracking.ScriptPermissionRequest)args[0];
            // Permissions is wrapped in CSV directly, with no ScriptSerializer step as Dialog uses
            // for its buttons. Region, Item, Task, AgentID, ID and the requester's name fields are
            // copied unchanged.
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {
                    "region", screenPermissionRequest.Region
                },
                {
                    "item", screenPermissionRequest.Item
                },
                {
                    "task", screenPermissionRequest.Task
                },
                {
                    "owner", screenPermissionRequest.AgentID
                },
                {
                    "firstname", screenPermissionRequest.FirstName
                },
                {
                    "lastname", screenPermissionRequest.LastName
                },
                {
                    "id", screenPermissionRequest.ID
                },
                {
                    "permissions", new CSV(screenPermissionRequest.Permissions)
                }
            };
            // Subscribers receive the dictionary through NotificationDataEventArgs.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }

    public sealed class Preload : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Preload()
        {
        }

        /// <summary>
        /// Hooks PropertyChanged after storing the fields, so the handler never sees an unset
        /// _configuration.
        /// </summary>
        public Preload(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Yields "preload".
        /// </summary>
        public override string Name => nameof(Preload).ToLowerInvariant();

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // The sound's ObjectID goes under "id" and its SoundID under "item". The region name
            // is read from Simulator.Name, so an event without a simulator throws
            // NullReferenceException.
            var preloadSoundEventArgs = (PreloadSoundEventArgs)args[0];
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"id", preloadSoundEventArgs.ObjectID},
                {
                    "owner", preloadSoundEventArgs.OwnerID
                },
                {
                    "region", preloadSoundEventArgs.Simulator.Name
                },
                {
                    "item", preloadSoundEventArgs.SoundID
                }
            };
            // Send the notification.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }

    public sealed class URL : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public URL()
        {
        }

        /// <summary>
        /// Identical setup to the other notification classes in this namespace.
        /// </summary>
        public URL(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Not lowercased, so Name, "type" and "notification" all read "URL", whereas the other
        /// classes here use lowercase names.
        /// </summary>
        public override string Name => nameof(URL);

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        protected override async Task ExecuteNotification(params object[] args)
        {
            // OwnerIsGroup is sent as ToString text under "group" and the address under the
            // upper-case key "URL". The object's ID goes under "item" and its name under "name".
            var loadUrlEventArgs = (LoadUrlEventArgs)args[0];
            var notificationData = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {
                    "name",
                    loadUrlEventArgs.ObjectName
                },
                {
                    "item", loadUrlEventArgs.ObjectID
                },
                {
                    "owner", loadUrlEventArgs.OwnerID
                },
                {
                    "group", loadUrlEventArgs.OwnerIsGroup.ToString()
                },
                {
                    "message", loadUrlEventArgs.Message
                },
                {
                    "URL", loadUrlEventArgs.URL
                }
            };
            // Send the notification.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs on every configuration change and only replaces the stored reference.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
