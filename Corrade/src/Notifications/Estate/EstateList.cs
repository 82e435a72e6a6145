/*
 * Turns estate access-list replies into notifications. Each of the four reply kinds (bans, allowed
 * groups, managers, allowed users) has its own Send overload. Every overload builds the same
 * dictionary shape and differs only in the entity tag and in which list it reads.
 * ExecuteNotification picks the overload from the runtime type of its first argument, and each
 * overload raises NotificationData with its dictionary. Between calls the class keeps no state
 * except the configuration reference.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.Estate
{
    public sealed class EstateList : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        /// <summary>
        /// Leaves every field at its default; the null check on _configuration in Dispose covers an
        /// instance made this way.
        /// </summary>
        public EstateList()
        {
            /* Do nothing. */
        }

        public EstateList(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override string Name => "estatelist";

        /// <summary>
        /// args must hold at least one element. A first argument of any type other than these four
        /// matches no case, and nothing is raised.
        /// </summary>
        protected override async Task ExecuteNotification(params object[] args)
        {
            switch (args[0])
            {
                case EstateBansReplyEventArgs e:
                    await Send(e);
                    break;
                case EstateGroupsReplyEventArgs e:
                    await Send(e);
                    break;
                case EstateManagersReplyEventArgs e:
                    await Send(e);
                    break;
                case EstateUsersReplyEventArgs e:
                    await Send(e);
                    break;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        /// <summary>
        ///     Processes updates on an estate user list.
        /// </summary>
        private async Task Send(EstateUsersReplyEventArgs args)
        {
            // entity tells readers which list arrived, here user. count is copied from the reply,
            // not counted from the list. list is a lazy Select over the reply's UUIDs, so the IDs
            // are turned into strings only when a consumer enumerates it.
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"entity", "user"},
                {"estate", args.EstateID.ToString()},
                {"count", args.Count.ToString()},
                {"list", args.AllowedUsers.Select(id => id.ToString())}
            };

            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        /// <summary>
        ///     Processes updates on an estate manager list.
        /// </summary>
        private async Task Send(EstateManagersReplyEventArgs args)
        {
            // Same shape as the user list, with entity manager and the IDs taken from Managers.
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"entity", "manager"},
                {"estate", args.EstateID.ToString()},
                {"count", args.Count.ToString()},
                {"list", args.Managers.Select(id => id.ToString())}
            };

            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        /// <summary>
        ///     Processes updates on an estate group list.
        /// </summary>
        private async Task Send(EstateGroupsReplyEventArgs args)
        {
            // Same shape, with entity group and the IDs taken from AllowedGroups.
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"entity", "group"},
                {"estate", args.EstateID.ToString()},
                {"count", args.Count.ToString()},
                {"list", args.AllowedGroups.Select(id => id.ToString())}
            };

            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }

        /// <summary>
        ///     Processes updates on an estate ban list.
        /// </summary>
        private async Task Send(EstateBansReplyEventArgs args)
        {
            // Same shape, with entity ban and the IDs taken from Banned.
            var data = new Dictionary<string, object>
            {
                {"type", Name},
                {"notification", Name},
                {"entity", "ban"},
                {"estate", args.EstateID.ToString()},
                {"count", args.Count.ToString()},
                {"list", args.Banned.Select(id => id.ToString())}
            };

            NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
        }
    }
}
