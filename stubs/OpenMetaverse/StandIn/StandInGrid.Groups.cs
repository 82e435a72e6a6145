// Part of the stand-in for the OpenMetaverse library: the group happenings that other avatars
// cause on the stand-in grid.
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace OpenMetaverse.StandIn
{
    public partial class StandInGrid
    {
        /// <summary>
        /// "groupinviteaccepted" (agent, group): an invited avatar accepts the invite and joins.
        /// </summary>
        [ModuleInitializer]
        internal static void AddGroupHappenings()
        {
            Happenings["groupinviteaccepted"] = (grid, form) =>
            {
                var agent = UUID.Parse(form["agent"]);
                var group = grid.World.FindGroup(UUID.Parse(form["group"])) ??
                            throw new ArgumentException("no such group");
                var roles = group.Invites.Where(invite => invite.Key == agent).Select(invite => UUID.Parse(invite.Role))
                    .ToList();
                if (roles.Count == 0) throw new ArgumentException("no invite for the agent");
                group.Join(agent);
                foreach (var role in roles.Where(role => role != UUID.Zero).Select(group.Role))
                    role?.Members.Add(agent.ToString());
                return "joined";
            };
        }
    }
}
