// Part of the stand-in for the OpenMetaverse library: the groups of the stand-in grid's world, with
// their roles, notices, bans, invites, proposals, land and account, and the group actions that
// change them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OpenMetaverse.Types;

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        /// <summary>
        /// How many groups an agent may join; -1 for no limit.
        /// </summary>
        public int MaxAgentGroups { get; set; } = -1;

        /// <summary>
        /// Founds a group with the founder as its only member, in the Everyone and Owners roles.
        /// </summary>
        public WorldGroup CreateGroup(Group group, UUID founder)
        {
            lock (this)
            {
                if (string.IsNullOrWhiteSpace(group.Name) || Groups.Any(existing =>
                        string.Equals(existing.Name, group.Name, StringComparison.OrdinalIgnoreCase)))
                    return null;
                var owners = UUID.Random().ToString();
                var created = new WorldGroup
                {
                    ID = UUID.Random().ToString(), Name = group.Name, Charter = group.Charter,
                    Founder = founder.ToString(), Open = group.OpenEnrollment, Fee = group.MembershipFee,
                    OwnerRole = owners,
                    Roles =
                    [
                        new WorldRole { ID = UUID.Zero.ToString(), Name = "Everyone", Title = "Member" },
                        new WorldRole
                        {
                            ID = owners, Name = "Owners", Title = "Owner", Powers = (GroupPowers)ulong.MaxValue,
                            Members = [founder.ToString()]
                        }
                    ]
                };
                created.Members.Add(new WorldMember { ID = founder.ToString(), Title = "Owner", Owner = true });
                Groups.Add(created);
                return created;
            }
        }
    }

    public partial class WorldAgent
    {
        public string ActiveGroup { get; set; }
    }

    public partial class WorldGroup
    {
        /// <summary>
        /// The roles, the Everyone role (key zero) among them; every member is in the Everyone role.
        /// </summary>
        public List<WorldRole> Roles { get; set; } = new();

        public string OwnerRole { get; set; }
        public int Balance { get; set; }
        public List<WorldNotice> Notices { get; set; } = new();
        public List<WorldBan> Bans { get; set; } = new();
        public List<WorldInvite> Invites { get; set; } = new();
        public List<WorldProposal> Proposals { get; set; } = new();
        public List<WorldLand> Land { get; set; } = new();

        /// <summary>
        /// The members silenced in the group's chat, as "agent|text" or "agent|voice".
        /// </summary>
        public HashSet<string> Silenced { get; } = new();

        public WorldRole Role(UUID role)
        {
            return Roles.FirstOrDefault(candidate => candidate.Key == role);
        }

        public bool InRole(UUID agent, WorldRole role)
        {
            return Member(agent) is not null && (role.Key == UUID.Zero || role.Members.Contains(agent.ToString()));
        }

        public IEnumerable<WorldRole> RolesOf(UUID agent)
        {
            return Roles.Where(role => InRole(agent, role));
        }

        /// <summary>
        /// A member's powers: their own and those of every role they are in.
        /// </summary>
        public ulong PowersOf(UUID agent)
        {
            return Member(agent) is not { } member
                ? 0
                : RolesOf(agent).Aggregate(member.Powers, (powers, role) => powers | (ulong)role.Powers);
        }

        public bool Can(UUID agent, GroupPowers powers)
        {
            return ((GroupPowers)PowersOf(agent) & powers) == powers;
        }

        public void Join(UUID agent)
        {
            if (Member(agent) is not null) return;
            Members.Add(new WorldMember { ID = agent.ToString(), Title = Role(UUID.Zero)?.Title });
            Invites.RemoveAll(invite => invite.Key == agent);
        }

        /// <summary>
        /// Takes an agent out of the group and out of all its roles.
        /// </summary>
        public bool Leave(UUID agent)
        {
            foreach (var role in Roles) role.Members.Remove(agent.ToString());
            return Members.RemoveAll(member => member.Key == agent) != 0;
        }
    }

    public class WorldRole
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public GroupPowers Powers { get; set; }
        public List<string> Members { get; set; } = new();
        public UUID Key => UUID.Parse(ID);
    }

    public class WorldNotice
    {
        public string ID { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public DateTime Time { get; set; }

        /// <summary>
        /// The grid's copy of the inventory item sent with the notice, if any.
        /// </summary>
        public WorldInventory Attachment { get; set; }

        public UUID Key => UUID.Parse(ID);

        /// <summary>
        /// The notice's binary bucket: whether it has an attachment, the attachment's type, the
        /// group, then the attachment's name.
        /// </summary>
        public byte[] Bucket(UUID group)
        {
            var name = Encoding.UTF8.GetBytes(Attachment?.Name ?? string.Empty);
            var bucket = new byte[18 + name.Length];
            bucket[0] = (byte)(Attachment is null ? 0 : 1);
            bucket[1] = unchecked((byte)(Attachment?.Type ?? AssetType.Unknown));
            group.GetBytes().CopyTo(bucket, 2);
            name.CopyTo(bucket, 18);
            return bucket;
        }
    }

    public class WorldBan
    {
        public string ID { get; set; }
        public DateTime Time { get; set; }
        public UUID Key => UUID.Parse(ID);
    }

    public class WorldInvite
    {
        public string ID { get; set; }
        public string Role { get; set; }
        public UUID Key => UUID.Parse(ID);
    }

    public class WorldProposal
    {
        public string From { get; set; }
        public string Text { get; set; }
        public int Duration { get; set; }
        public int Majority { get; set; }
        public int Quorum { get; set; }
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// A parcel that the group holds.
    /// </summary>
    public class WorldLand
    {
        public string Name { get; set; }
        public string Region { get; set; }
        public int Area { get; set; }
    }
}
