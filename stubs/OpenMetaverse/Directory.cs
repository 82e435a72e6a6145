// Part of the stand-in for the OpenMetaverse library: the directory's searches of places, land,
// events and the agents' classifieds, and event details, answered from the stand-in grid's world.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public class PlacesReplyEventArgs(UUID queryID, List<DirectoryManager.PlacesSearchData> matchedPlaces) : EventArgs
    {
        public UUID QueryID { get; } = queryID;
        public List<DirectoryManager.PlacesSearchData> MatchedPlaces { get; } = matchedPlaces;
    }

    public class DirLandReplyEventArgs(UUID queryID, List<DirectoryManager.DirectoryParcel> dirParcels) : EventArgs
    {
        public UUID QueryID { get; } = queryID;
        public List<DirectoryManager.DirectoryParcel> DirParcels { get; } = dirParcels;
    }

    public class DirEventsReplyEventArgs(UUID queryID, List<DirectoryManager.EventsSearchData> matchedEvents) : EventArgs
    {
        public UUID QueryID { get; } = queryID;
        public List<DirectoryManager.EventsSearchData> MatchedEvents { get; } = matchedEvents;
    }

    public class DirClassifiedsReplyEventArgs(UUID queryID, List<DirectoryManager.Classified> classifieds) : EventArgs
    {
        public UUID QueryID { get; } = queryID;
        public List<DirectoryManager.Classified> Classifieds { get; } = classifieds;
    }

    public class EventInfoReplyEventArgs(DirectoryManager.EventInfo matchedEvent) : EventArgs
    {
        public DirectoryManager.EventInfo MatchedEvent { get; } = matchedEvent;
    }

    public partial class DirectoryManager
    {
        [Flags]
        public enum DirFindFlags : uint
        {
            People = 1 << 0,
            Online = 1 << 1,
            Events = 1 << 3,
            Groups = 1 << 4,
            ForSale = 1 << 7,
            SortAsc = 1 << 15,
            PricesSort = 1 << 16,
            AreaSort = 1 << 17
        }

        [Flags]
        public enum SearchTypeFlags : uint
        {
            None = 0,
            Auction = 1 << 1,
            Mainland = 1 << 3,
            Estate = 1 << 4
        }

        public struct PlacesSearchData
        {
            public UUID ID;
            public string Name;
            public float Dwell;
            public bool ForSale;
        }

        public struct DirectoryParcel
        {
            public UUID ID;
            public string Name;
            public int ActualArea;
            public int SalePrice;
            public bool ForSale;
        }

        public struct EventsSearchData
        {
            public uint ID;
            public UUID Owner;
            public string Name;
            public string Date;
            public uint Time;
        }

        public struct Classified
        {
            public UUID ID;
            public string Name;
            public int Price;
        }

        public struct EventInfo
        {
            public uint ID;
            public UUID Creator;
            public string Name;
            public string Category;
            public string Desc;
            public string Date;
            public uint DateUTC;
            public uint Duration;
            public uint Cover;
            public string SimName;
            public Vector3d GlobalPos;
        }

        public event EventHandler<PlacesReplyEventArgs> PlacesReply;
        public event EventHandler<DirLandReplyEventArgs> DirLandReply;
        public event EventHandler<DirEventsReplyEventArgs> DirEventsReply;
        public event EventHandler<DirClassifiedsReplyEventArgs> DirClassifiedsReply;
        public event EventHandler<EventInfoReplyEventArgs> EventInfoReply;

        /// <summary>
        /// The world's parcels whose name holds every word of the search text.
        /// </summary>
        public UUID StartDirPlacesSearch(string searchText, int queryStart)
        {
            var queryID = UUID.Random();
            Reply(() => PlacesReply?.Invoke(this, new PlacesReplyEventArgs(queryID, Parcels()
                .Where(land => Matches(land.Parcel.Name, searchText ?? string.Empty))
                .Skip(queryStart)
                .Select(land => new PlacesSearchData
                {
                    ID = land.Parcel.Key, Name = land.Parcel.Name, Dwell = land.Parcel.Dwell,
                    ForSale = (land.Parcel.Flags & ParcelFlags.ForSale) != 0
                }).ToList())));
            return queryID;
        }

        /// <summary>
        /// The parcels for sale at most at the price and at least of the area, by price when asked.
        /// </summary>
        public UUID StartLandSearch(DirFindFlags findFlags, SearchTypeFlags typeFlags, int priceLimit, int areaLimit,
            int queryStart)
        {
            var queryID = UUID.Random();
            Reply(() =>
            {
                var parcels = Parcels()
                    .Where(land => (land.Parcel.Flags & ParcelFlags.ForSale) != 0)
                    .Select(land => new DirectoryParcel
                    {
                        ID = land.Parcel.Key, Name = land.Parcel.Name, ForSale = true,
                        SalePrice = land.Parcel.SalePrice,
                        ActualArea = land.Region.CellsOf(land.Parcel).Count() * WorldRegion.CellSize * WorldRegion.CellSize
                    })
                    .Where(parcel => parcel.SalePrice <= priceLimit && parcel.ActualArea >= areaLimit);
                if ((findFlags & DirFindFlags.PricesSort) != 0) parcels = parcels.OrderBy(parcel => parcel.SalePrice);
                if ((findFlags & DirFindFlags.AreaSort) != 0) parcels = parcels.OrderBy(parcel => parcel.ActualArea);
                DirLandReply?.Invoke(this, new DirLandReplyEventArgs(queryID, parcels.Skip(queryStart).ToList()));
            });
            return queryID;
        }

        public UUID StartEventsSearch(string searchText, uint queryStart)
        {
            var queryID = UUID.Random();
            Reply(() => DirEventsReply?.Invoke(this, new DirEventsReplyEventArgs(queryID, World.Events
                .Where(e => Matches(e.Name, searchText ?? string.Empty))
                .Skip((int)queryStart)
                .Select(e => new EventsSearchData
                {
                    ID = e.ID, Owner = e.CreatorKey, Name = e.Name,
                    Date = e.Date.ToString("yyyy-MM-dd HH:mm"),
                    Time = (uint)new DateTimeOffset(e.Date).ToUnixTimeSeconds()
                }).ToList())));
            return queryID;
        }

        public UUID StartClassifiedSearch(string searchText)
        {
            var queryID = UUID.Random();
            Reply(() => DirClassifiedsReply?.Invoke(this, new DirClassifiedsReplyEventArgs(queryID, World.Agents
                .SelectMany(agent => agent.Classifieds)
                .Where(c => Matches(c.Name, searchText ?? string.Empty))
                .Select(c => new Classified { ID = c.Key, Name = c.Name, Price = c.Price }).ToList())));
            return queryID;
        }

        /// <summary>
        /// The event with the number; an unknown number is answered with an empty event.
        /// </summary>
        public void EventInfoRequest(uint eventID)
        {
            Reply(() =>
            {
                var info = new EventInfo();
                if (World.Events.FirstOrDefault(e => e.ID == eventID) is { } e)
                {
                    var region = World.FindRegion(e.Region);
                    info = new EventInfo
                    {
                        ID = e.ID, Creator = e.CreatorKey, Name = e.Name, Category = e.Category,
                        Desc = e.Description, Date = e.Date.ToString("yyyy-MM-dd HH:mm"),
                        DateUTC = (uint)new DateTimeOffset(e.Date).ToUnixTimeSeconds(), Duration = e.Duration,
                        Cover = e.Cover, SimName = e.Region,
                        GlobalPos = region is null ? default : (Vector3d)(region.GlobalOrigin + e.Position)
                    };
                }

                EventInfoReply?.Invoke(this, new EventInfoReplyEventArgs(info));
            });
        }

        private IEnumerable<(WorldRegion Region, WorldParcel Parcel)> Parcels()
        {
            return World.Regions.SelectMany(region => region.Parcels
                .Where(land => region.CellsOf(land).Any()).Select(land => (region, land)));
        }
    }
}
