/*
 * Turns map friend tracking events into notifications for a friend being added to the map, removed
 * from it, or moving on it. ExecuteNotification passes each event, by the type of its first
 * argument, to one of three handlers. The handlers build the same dictionary and differ only in
 * the action value: add, remove or move. Unlike the friendship handlers, these do no remote name
 * lookup. The name on MapFriend must split through Helpers.TryGetFullName, or the event is logged
 * and dropped.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Cache;
using Corrade.Grid;
using Corrade.Logging;
using CorradeConfiguration;

namespace Corrade.Notifications.Friends
{
    using Helpers = global::Corrade.Grid.Helpers;

    public sealed class Tracker : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;

        /// <summary>
        /// Leaves every field at its default; the null check on _configuration in Dispose covers an
        /// instance made this way.
        /// </summary>
        public Tracker()
        {
            /* Do nothing. */
        }

        public Tracker(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            // The handler only replaces the stored configuration with the sender, and Dispose
            // removes the subscription.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            base.Dispose(disposing);
        }

        public override string Name => "tracker";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // args must hold at least one element, and any other first-argument type is ignored.
            switch (args[0])
            {
                case MapFriendMovementEventArgs mapFriendMovement:
                    await ProcessMovement(mapFriendMovement);
                    break;
                case MapFriendAddedEventArgs mapFriendMovement:
                    await ProcessAdded(mapFriendMovement);
                    break;
                case MapFriendRemovedEventArgs mapFriendMovement:
                    await ProcessRemoved(mapFriendMovement);
                    break;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        /// The parameter named _ is used as an ordinary variable, here and in both handlers below.
        /// </summary>
        private async Task ProcessRemoved(MapFriendRemovedEventArgs _)
        {
            // An empty or unsplittable name stops the handler after logging, so that change is
            // never reported.
            if (!Helpers.TryGetFullName(
                    _.MapFriend.Name,
                    out var names))
            {
                _log.Error(new LogMessage(Properties.Strings.Failed_resolving_full_name,
                    _.MapFriend.Name));
                return;
            }

            // id, position and region are copied from MapFriend unchanged, not converted to
            // strings. Only the name is processed, split into firstname and lastname.
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"action", "remove"},
                {"id", _.MapFriend.Id},
                {"firstname", names.Item1},
                {"lastname", names.Item2},
                {"position", _.MapFriend.Position},
                {"region", _.MapFriend.Region}
            };

            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private async Task ProcessAdded(MapFriendAddedEventArgs _)
        {
            if (!Helpers.TryGetFullName(
                    _.MapFriend.Name,
                    out var names))
            {
                _log.Error(new LogMessage(Properties.Strings.Failed_resolving_full_name,
                    _.MapFriend.Name));
                return;
            }

            // Same fields as a removal, with action add.
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"action", "add"},
                {"id", _.MapFriend.Id},
                {"firstname", names.Item1},
                {"lastname", names.Item2},
                {"position", _.MapFriend.Position},
                {"region", _.MapFriend.Region}
            };

            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        private async Task ProcessMovement(MapFriendMovementEventArgs _)
        {
            if (!Helpers.TryGetFullName(
                    _.MapFriend.Name,
                    out var names))
            {
                _log.Error(new LogMessage(Properties.Strings.Failed_resolving_full_name,
                    _.MapFriend.Name));
                return;
            }

            // Same fields again, with action move. Each movement event gives one notification with
            // the friend's reported position and region.
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"action", "move"},
                {"id", _.MapFriend.Id},
                {"firstname", names.Item1},
                {"lastname", names.Item2},
                {"position", _.MapFriend.Position},
                {"region", _.MapFriend.Region}
            };

            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }
    }
}
