/*
 * Relays directory search replies from the grid as notifications, one for each matched result.
 * ExecuteNotification dispatches on the runtime type of its first argument to one of six Send
 * overloads: places, people, land parcels, groups, events and classifieds. An argument of any
 * other type is silently ignored. Each overload serializes a result with
 * ScriptSerializer.ObjectToCSV, wraps it in a CSV value and raises NotificationData with an entity
 * label and the reply's QueryID. The configuration is tracked through PropertyChanged until
 * Dispose detaches the handler.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Notifications.GridNotifications
{
    public sealed class Directory : Notification
    {
        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Corrade _corrade;
        private Log _log;

        public Directory()
        {
        }

        public Directory(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            // The parameterless constructor never subscribes and leaves _configuration null, so
            // this check keeps Dispose from failing on such an instance.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "directory";

        protected override async Task ExecuteNotification(params object[] args)
        {
            // Only the first argument is examined; an argument that matches none of the cases
            // leaves the method without raising anything.
            switch (args[0])
            {
                case PlacesReplyEventArgs e:
                    await Send(e);
                    break;
                case DirPeopleReplyEventArgs e:
                    await Send(e);
                    break;
                case DirLandReplyEventArgs e:
                    await Send(e);
                    break;
                case DirGroupsReplyEventArgs e:
                    await Send(e);
                    break;
                case DirEventsReplyEventArgs e:
                    await Send(e);
                    break;
                case DirClassifiedsReplyEventArgs e:
                    await Send(e);
                    break;
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Replaces the stored configuration with the object that raised the event; a sender of
            // another type makes the cast throw.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// Raises one notification per place. A reply with an empty MatchedPlaces raises nothing,
        /// and a reply with three places raises three notifications that share the same QueryID, so
        /// a consumer can group them back into one search.
        /// </summary>
        private async Task Send(PlacesReplyEventArgs args)
        {
            foreach (DirectoryManager.PlacesSearchData data in args.MatchedPlaces)
            {
                IEnumerable<string> wasResultCSV = ScriptSerializer.ObjectToCSV(data);

                // The fixed entity value tells the consumer which result shape the CSV data holds,
                // because all six overloads share the same type and notification name.
                Dictionary<string, object> notificationData = new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"entity", "place"},
                    {"id", args.QueryID},
                    {"data", new CSV(wasResultCSV)}
                };
                NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
            }
        }

        /// <summary>
        /// Follows the same pattern as the places overload, over MatchedPeople and labelled people.
        /// </summary>
        private async Task Send(DirPeopleReplyEventArgs args)
        {
            foreach (DirectoryManager.AgentSearchData data in args.MatchedPeople)
            {
                IEnumerable<string> wasResultCSV = ScriptSerializer.ObjectToCSV(data);

                Dictionary<string, object> notificationData = new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"entity", "people"},
                    {"id", args.QueryID},
                    {"data", new CSV(wasResultCSV)}
                };
                NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
            }
        }

        /// <summary>
        /// Land replies iterate DirParcels rather than a Matched collection, but each parcel still
        /// becomes its own notification labelled land.
        /// </summary>
        private async Task Send(DirLandReplyEventArgs args)
        {
            foreach (DirectoryManager.DirectoryParcel data in args.DirParcels)
            {
                IEnumerable<string> wasResultCSV = ScriptSerializer.ObjectToCSV(data);

                Dictionary<string, object> notificationData = new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"entity", "land"},
                    {"id", args.QueryID},
                    {"data", new CSV(wasResultCSV)}
                };
                NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
            }
        }

        /// <summary>
        /// Raises one notification per entry in MatchedGroups, labelled group.
        /// </summary>
        private async Task Send(DirGroupsReplyEventArgs args)
        {
            foreach (DirectoryManager.GroupSearchData data in args.MatchedGroups)
            {
                IEnumerable<string> wasResultCSV = ScriptSerializer.ObjectToCSV(data);

                Dictionary<string, object> notificationData = new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"entity", "group"},
                    {"id", args.QueryID},
                    {"data", new CSV(wasResultCSV)}
                };
                NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
            }
        }

        /// <summary>
        /// Raises one notification per entry in MatchedEvents, labelled event.
        /// </summary>
        private async Task Send(DirEventsReplyEventArgs args)
        {
            foreach (DirectoryManager.EventsSearchData data in args.MatchedEvents)
            {
                IEnumerable<string> wasResultCSV = ScriptSerializer.ObjectToCSV(data);

                Dictionary<string, object> notificationData = new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"entity", "event"},
                    {"id", args.QueryID},
                    {"data", new CSV(wasResultCSV)}
                };
                NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
            }
        }

        /// <summary>
        /// Raises one notification per entry in Classifieds, labelled classified; an empty list
        /// raises nothing.
        /// </summary>
        private async Task Send(DirClassifiedsReplyEventArgs args)
        {
            foreach (DirectoryManager.Classified data in args.Classifieds)
            {
                IEnumerable<string> wasResultCSV = ScriptSerializer.ObjectToCSV(data);

                Dictionary<string, object> notificationData = new Dictionary<string, object>
                {
                    {"type", Name},
                    {"notification", Name},
                    {"entity", "classified"},
                    {"id", args.QueryID},
                    {"data", new CSV(wasResultCSV)}
                };
                // NotificationData is invoked null-conditionally, so with no subscriber the loop
                // still serializes every result but delivers none.
                NotificationData?.Invoke(this, new NotificationDataEventArgs(notificationData));
            }
        }
    }
}
