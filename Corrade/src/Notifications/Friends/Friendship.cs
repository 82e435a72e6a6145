/*
 * Converts friend events into notification dictionaries: friend names, friend status updates,
 * friendship offers, responses and terminations. ExecuteNotification passes each event, by the
 * type of its first argument, to a Process method that returns a dictionary or null.
 * NotificationData is raised only for a non-null result. The four per-agent handlers share a
 * pattern. They use the name carried by the event, fall back to Resolvers.AgentUUIDToName when
 * that name is empty, then split it with Helpers.TryGetFullName. A failure at either step is
 * logged and returns null, so that event sends nothing. Lookups use the host cancellation token
 * and the services timeout.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.Friends
{
    using Helpers = global::Corrade.Grid.Helpers;

    public sealed class Friendship : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Friendship()
        {
            /* Do nothing. */
        }

        public Friendship(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            base.Dispose(disposing);
        }

        public override string Name => "friendship";

        protected override async Task ExecuteNotification(params object[] args)
        {
            Dictionary<string, object> data;
            // args must hold at least one element. An unknown type falls to default and leaves
            // data null, which the check below turns into a silent return.
            switch (args[0])
            {
                case FriendNamesEventArgs friendNamesEventArgs:
                    data = await ProcessFriendNames(friendNamesEventArgs);
                    break;
                case FriendInfoEventArgs friendInfoEventArgs:
                    data = await ProcessFriendInfoEvent(friendInfoEventArgs);
                    break;
                case FriendshipOfferedEventArgs friendshipOfferedEventArgs:
                    data = await ProcessFriendshipOffered(friendshipOfferedEventArgs);
                    break;
                case FriendshipResponseEventArgs friendshipResponseEventArgs:
                    data = await ProcessFriendshipResponse(friendshipResponseEventArgs);
                    break;
                case FriendshipTerminatedEventArgs friendshipTerminatedEventArgs:
                    data = await ProcessFriendshipTerminated(friendshipTerminatedEventArgs);
                    break;
                default:
                    data = null;
                    break;
            }

            if (data is null)
                return;

            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// Processes the Friend names event arguments for a notification.
        /// </summary>
        /// <param name="e">The event arguments</param>
        /// <returns>The dictionary to send with a notification</returns>
        private async Task<Dictionary<string, object>> ProcessFriendNames(FriendNamesEventArgs e)
        {
            // Names is serialized whole by ScriptSerializer and wrapped in CSV. No lookup is done,
            // so this handler never returns null.
            return new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"action", "names"},
                {"avatars", new CSV(ScriptSerializer.SerializeObject(e.Names))}
            };
        }

        /// <summary>
        /// Processes the Friend termination event arguments for a notification.
        /// </summary>
        /// <param name="e">The event arguments</param>
        /// <returns>The dictionary to send with a notification</returns>
        private async Task<Dictionary<string, object>> ProcessFriendshipTerminated(FriendshipTerminatedEventArgs e)
        {
            // The event's own name is preferred; the remote lookup runs only when that name is
            // null or empty.
            var agentName = e.AgentName;
            if (string.IsNullOrEmpty(agentName))
            {
                var (success, resolvedName) = await Resolvers.AgentUUIDToName(_corrade, e.AgentID,
                    Constants.Corrade.servicesTimeout,
                    _cancellationToken);
                // On a failed or timed-out lookup the event is dropped rather than sent with a
                // blank name.
                if (!success)
                {
                    _log.Error(new LogMessage(Properties.Strings.Could_not_retrieve_agent_name, agentName));
                    return null;
                }

                agentName = resolvedName;
            }

            // Item1 and Item2 from TryGetFullName become firstname and lastname; a name that
            // cannot be split drops the event.
            if (!Helpers.TryGetFullName(agentName, out var names))
            {
                _log.Error(new LogMessage(Properties.Strings.Failed_resolving_full_name, agentName));
                return null;
            }

            // Termination carries no session ID, unlike offer and response. agent is stored as the
            // UUID value itself, not as a string.
            return new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", e.AgentID},
                {"action", "termination"},
                {"firstname", names.Item1},
                {"lastname", names.Item2}
            };
        }

        /// <summary>
        /// Processes the Friend offer event arguments for a notification.
        /// </summary>
        /// <param name="e">The event arguments</param>
        /// <returns>The dictionary to send with a notification</returns>
        private async Task<Dictionary<string, object>> ProcessFriendshipOffered(FriendshipOfferedEventArgs e)
        {
            // Uses the same name resolution as the termination handler.
            var agentName = e.AgentName;
            if (string.IsNullOrEmpty(agentName))
            {
                var (success, resolvedName) = await Resolvers.AgentUUIDToName(_corrade, e.AgentID,
                    Constants.Corrade.servicesTimeout,
                    _cancellationToken);
                if (!success)
                {
                    _log.Error(new LogMessage(Properties.Strings.Could_not_retrieve_agent_name, agentName));
                    return null;
                }

                agentName = resolvedName;
            }

            if (!Helpers.TryGetFullName(agentName, out var names))
            {
                _log.Error(new LogMessage(Properties.Strings.Failed_resolving_full_name, agentName));
                return null;
            }

            // Differs from termination by adding the session ID and using the action value
            // request.
            return new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", e.AgentID},
                {"session", e.SessionID},
                {"action", "request"},
                {"firstname", names.Item1},
                {"lastname", names.Item2}
            };
        }

        /// <summary>
        /// Processes the Friend response event arguments for a notification.
        /// </summary>
        /// <param name="e">The event arguments</param>
        /// <returns>The dictionary to send with a notification</returns>
        private async Task<Dictionary<string, object>> ProcessFriendshipResponse(FriendshipResponseEventArgs e)
        {
            // Uses the same name resolution as the other handlers.
            var agentName = e.AgentName;
            if (string.IsNullOrEmpty(agentName))
            {
                var (success, resolvedName) = await Resolvers.AgentUUIDToName(_corrade, e.AgentID,
                    Constants.Corrade.servicesTimeout,
                    _cancellationToken);
                if (!success)
                {
                    _log.Error(new LogMessage(Properties.Strings.Could_not_retrieve_agent_name, agentName));
                    return null;
                }

                agentName = resolvedName;
            }

            if (!Helpers.TryGetFullName(agentName, out var names))
            {
                _log.Error(new LogMessage(Properties.Strings.Failed_resolving_full_name, agentName));
                return null;
            }

            // Same fields as an offer, with action response.
            return new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", e.AgentID},
                {"session", e.SessionID},
                {"action", "response"},
                {"firstname", names.Item1},
                {"lastname", names.Item2}
            };
        }

        /// <summary>
        /// Processes the Friend status event arguments for a notification.
        /// </summary>
        /// <param name="e">The event arguments</param>
        /// <returns>The dictionary to send with a notification</returns>
        private async Task<Dictionary<string, object>> ProcessFriendInfoEvent(FriendInfoEventArgs e)
        {
            // Name and UUID come from e.Friend rather than from the event, and the fallback lookup
            // uses the friend's UUID.
            var friendName = e.Friend.Name;

            if (string.IsNullOrEmpty(e.Friend.Name))
            {
                var (success, resolvedName) = await Resolvers.AgentUUIDToName(_corrade, e.Friend.UUID,
                    Constants.Corrade.servicesTimeout,
                    _cancellationToken);
                if (!success)
                {
                    _log.Error(new LogMessage(Properties.Strings.Could_not_retrieve_agent_name, e.Friend.Name));
                    return null;
                }

                friendName = resolvedName;
            }

            if (!Helpers.TryGetFullName(friendName, out var name))
            {
                _log.Error(new LogMessage(Properties.Strings.Failed_resolving_full_name, e.Friend.Name));
                return null;
            }

            // status maps IsOnline to online or offline, and rights is MyFriendRights serialized
            // into CSV. action is update for every status event.
            return new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"agent", e.Friend.UUID},
                {"status", e.Friend.IsOnline ? "online" : "offline"},
                {"rights", new CSV(ScriptSerializer.SerializeObject(e.Friend.MyFriendRights))},
                {"action", "update"},
                {"firstname", name.Item1},
                {"lastname", name.Item2}
            };
        }
    }
}
