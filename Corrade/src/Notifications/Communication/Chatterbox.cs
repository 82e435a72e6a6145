/*
 * Turns chat-session membership changes into notification data: ExecuteNotification inspects the
 * first argument, builds a dictionary for a member who joined or left a session, and raises
 * NotificationData with it. Both cases share the same dictionary shape, and only the entity value
 * ("joined" or "parted") tells them apart. The constructor subscribes to the configuration's
 * PropertyChanged event so the held configuration follows the sender, and Dispose removes that
 * subscription.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.Communication
{
    public sealed class Chatterbox : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Chatterbox()
        {
        }

        public Chatterbox(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribed here and removed in Dispose; without the removal the configuration object
            // would keep this instance reachable through its event.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "chatterbox";

        protected override async Task ExecuteNotification(params object[] args)
        {
            Dictionary<string, object> notificationData;
            // Type patterns pick the event kind; an empty args array throws here, and because the
            // method is async the exception faults the returned task instead of reaching the
            // caller directly.
            switch (args[0])
            {
                case ChatSessionMemberAddedEventArgs chatSessionMemberAddedEventArgs:
                    notificationData = new Dictionary<string, object>
                    {
                        {"type", Name},
                        {"notification", Name},
                        {"agent", chatSessionMemberAddedEventArgs.AgentID},
                        {
                            "session",
                            chatSessionMemberAddedEventArgs.SessionID
                        },
                        {"entity", "joined"}
                    };
                    break;
                case ChatSessionMemberLeftEventArgs chatSessionMemberLeftEventArgs:
                    notificationData = new Dictionary<string, object>
                    {
                        {"type", Name},
                        {"notification", Name},
                        {"agent", chatSessionMemberLeftEventArgs.AgentID},
                        {
                            "session",
                            chatSessionMemberLeftEventArgs.SessionID
                        },
                        {"entity", "parted"}
                    };
                    break;
                // Any other argument type sends nothing.
                default:
                    return;
            }

            // The null-conditional call skips raising when no handler is attached.
            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is cast, so a change event raised by any other type throws
            // InvalidCastException.
            _configuration
                = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
