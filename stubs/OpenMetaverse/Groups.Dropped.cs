// Part of the stand-in for the OpenMetaverse library: the grid telling the agent it is no longer
// in a group it did not leave itself.
using System;
using System.Runtime.CompilerServices;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class GroupDroppedEventArgs(UUID groupID) : EventArgs
    {
        public UUID GroupID { get; } = groupID;
    }

    public partial class GroupManager
    {
        public event EventHandler<GroupDroppedEventArgs> GroupDropped;

        internal void Dropped(UUID groupID)
        {
            Reply(() => GroupDropped?.Invoke(this, new GroupDroppedEventArgs(groupID)));
        }
    }
}

namespace OpenMetaverse.StandIn
{
    internal static class GroupDropHappenings
    {
        /// <summary>
        /// "groupeject" (group, agent): an officer ejects the agent from the group.
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            StandInGrid.Happenings["groupeject"] = (grid, form) =>
            {
                var agent = grid.AgentOf(form, "agent");
                var group = form.TryGetValue("group", out var id) && UUID.TryParse(id, out var key)
                    ? grid.World.FindGroup(key)
                    : grid.World.Groups.Find(g => string.Equals(g.Name, id, StringComparison.OrdinalIgnoreCase));
                if (group is null || !group.Leave(agent.Key))
                    throw new ArgumentException($"{agent.FirstName} {agent.LastName} is not in the group {id}.");
                if (grid.TryGetClient(agent.Key, out var client)) client.Groups.Dropped(group.Key);
                return group.Key.ToString();
            };
        }
    }
}
