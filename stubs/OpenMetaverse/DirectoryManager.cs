// Part of the stand-in for the OpenMetaverse library: the grid's directory, searched in the
// stand-in grid's world.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenMetaverse
{
    public class DirPeopleReplyEventArgs(UUID queryID, List<DirectoryManager.AgentSearchData> matchedPeople)
        : EventArgs
    {
        public UUID QueryID { get; } = queryID;
        public List<DirectoryManager.AgentSearchData> MatchedPeople { get; } = matchedPeople;
    }

    public class DirGroupsReplyEventArgs(UUID queryID, List<DirectoryManager.GroupSearchData> matchedGroups)
        : EventArgs
    {
        public UUID QueryID { get; } = queryID;
        public List<DirectoryManager.GroupSearchData> MatchedGroups { get; } = matchedGroups;
    }

    public partial class DirectoryManager(GridClient client) : StandInManager(client)
    {
        public struct AgentSearchData
        {
            public bool Online;
            public string FirstName;
            public string LastName;
            public UUID AgentID;
        }

        public struct GroupSearchData
        {
            public UUID GroupID;
            public string GroupName;
            public int Members;
        }

        public event EventHandler<DirPeopleReplyEventArgs> DirPeopleReply;
        public event EventHandler<DirGroupsReplyEventArgs> DirGroupsReply;

        /// <summary>
        /// Agents whose full name holds every word of the search text, case-insensitively.
        /// </summary>
        public UUID StartPeopleSearch(string searchText, int queryStart)
        {
            var queryID = UUID.Random();
            Reply(() => DirPeopleReply?.Invoke(this, new DirPeopleReplyEventArgs(queryID, World.Agents
                .Where(agent => Matches($"{agent.FirstName} {agent.LastName}", searchText))
                .Skip(queryStart)
                .Select(agent => new AgentSearchData
                {
                    AgentID = agent.Key, FirstName = agent.FirstName, LastName = agent.LastName,
                    Online = World.IsOnline(agent)
                }).ToList())));
            return queryID;
        }

        public UUID StartGroupSearch(string searchText, int queryStart)
        {
            var queryID = UUID.Random();
            Reply(() => DirGroupsReply?.Invoke(this, new DirGroupsReplyEventArgs(queryID, World.Groups
                .Where(group => Matches(group.Name, searchText))
                .Skip(queryStart)
                .Select(group => new GroupSearchData
                    { GroupID = group.Key, GroupName = group.Name, Members = group.Members.Count })
                .ToList())));
            return queryID;
        }

        private static bool Matches(string name, string searchText)
        {
            return searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .All(word => name.Contains(word, StringComparison.OrdinalIgnoreCase));
        }
    }

    public partial class GridClient
    {
        private DirectoryManager _directory;
        public DirectoryManager Directory => _directory ??= new DirectoryManager(this);
    }
}
