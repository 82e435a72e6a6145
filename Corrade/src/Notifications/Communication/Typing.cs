/*
 * Turns typing start and stop signals into notification data, whether they arrive as instant
 * messages or as local chat. ExecuteNotification dispatches on the first argument's type to one of
 * two builders and passes the second argument's string form through as entity. Each builder splits
 * the sender name and returns null when that fails, which ExecuteNotification treats as nothing to
 * send. Local chat adds position and region, which the instant-message form lacks. The
 * configuration reference follows PropertyChanged until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Events;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.Communication
{
    public sealed class Typing : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;

        public Typing()
        {
        }

        public Typing(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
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
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "typing";

        protected override async Task ExecuteNotification(params object[] args)
        {
            Dictionary<string, object> notificationData;
            // The instant-message case is tested first; any type matching neither pattern sends
            // nothing.
            switch (args[0])
            {
                case InstantMessageEventArgs instantMessageEventArgs:
                    // args[1] must be present and non-null, since ToString is called on it
                    // directly.
                    notificationData = HandleInstantMessageTyping(instantMessageEventArgs, args[1].ToString());
                    break;
                case ChatEventArgs chatEventArgs:
                    notificationData = HandleLocalChatTyping(chatEventArgs, args[1].ToString());
                    break;
                default:
                    return;
            }

            // Null means the sender name did not resolve; the builder has already logged it.
            if (notificationData == null)
                return;

            NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration
                = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// Builds the local-chat form; entity is copied unchanged from the caller.
        /// </summary>
        private Dictionary<string, object> HandleLocalChatTyping(ChatEventArgs e, string entity)
        {
            if (!Grid.Helpers.TryGetFullName(e.FromName, out var fullName))
            {
                _log.Error(new LogMessage(Strings.Failed_resolving_full_name, e.FromName));
                return null;
            }

            // Only ChatType.StartTyping maps to start; StopTyping and any other chat type all map
            // to stop.
            var action = e.Type == ChatType.StartTyping ? "start" : "stop";

            // The agent ID here is the chat's SourceID.
            return new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", e.SourceID},
                {"firstname", fullName.Item1},
                {"lastname", fullName.Item2},
                {"action", action},
                {"entity", entity},
                {"position", e.Position},
                {"region", e.Simulator.Name}
            };
        }

        /// <summary>
        /// Builds the instant-message form, without position or region.
        /// </summary>
        private Dictionary<string, object> HandleInstantMessageTyping(
            InstantMessageEventArgs e, string entity)
        {
            if (!Grid.Helpers.TryGetFullName(e.IM.FromAgentName, out var fullName))
            {
                _log.Error(new LogMessage(Strings.Failed_resolving_full_name, e.IM.FromAgentName));
                return null;
            }

            // Only InstantMessageDialog.StartTyping yields start; every other dialog value,
            // StopTyping included, yields stop.
            var action = e.IM.Dialog == InstantMessageDialog.StartTyping ? "start" : "stop";

            return new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", e.IM.FromAgentID},
                {"firstname", fullName.Item1},
                {"lastname", fullName.Item2},
                {"action", action},
                {"entity", entity}
            };
        }
    }
}
