// Part of the stand-in for the OpenMetaverse library: the avatars the client sees in its regions,
// and what the grid tells about other agents: display names, picks, classifieds and the agent's
// notes about them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse.Primitives;

namespace OpenMetaverse
{
    /// <summary>
    /// An avatar in a region; ParentID is the local key of what it sits on.
    /// </summary>
    public partial class Avatar : Primitive
    {
        public string FirstName;
        public string LastName;
        public string Name => $"{FirstName} {LastName}";
    }

    public partial class Simulator
    {
        /// <summary>
        /// The avatars in the region by local key, as the grid last told them.
        /// </summary>
        public LockingDictionary<uint, Avatar> ObjectsAvatars
        {
            get
            {
                var avatars = new LockingDictionary<uint, Avatar>();
                if (Client.Network.Grid?.World is not { } world) return avatars;
                foreach (var agent in world.AgentsIn(Name)) avatars[agent.LocalID] = agent.ToAvatar(Region);
                return avatars;
            }
        }

        /// <summary>
        /// Where the avatars of the region stand, by key, as the map shows them.
        /// </summary>
        public LockingDictionary<UUID, Vector3> AvatarPositions
        {
            get
            {
                var positions = new LockingDictionary<UUID, Vector3>();
                if (Client.Network.Grid?.World is not { } world) return positions;
                foreach (var agent in world.AgentsIn(Name)) positions[agent.Key] = agent.Position;
                return positions;
            }
        }
    }

    public partial class AgentDisplayName
    {
        public UUID ID;
        public string DisplayName;
        public string LegacyFirstName;
        public string LegacyLastName;
        public string UserName;
        public bool IsDefaultDisplayName;
    }

    public partial class AvatarNotesReplyEventArgs(UUID avatarID, string notes) : EventArgs
    {
        public UUID AvatarID { get; } = avatarID;
        public string Notes { get; } = notes;
    }

    public partial class AvatarPicksReplyEventArgs(UUID avatarID, Dictionary<UUID, string> picks) : EventArgs
    {
        public UUID AvatarID { get; } = avatarID;
        public Dictionary<UUID, string> Picks { get; } = picks;
    }

    public partial class AvatarClassifiedReplyEventArgs(UUID avatarID, Dictionary<UUID, string> classifieds)
        : EventArgs
    {
        public UUID AvatarID { get; } = avatarID;
        public Dictionary<UUID, string> Classifieds { get; } = classifieds;
    }

    /// <summary>
    /// A pick of an agent's profile.
    /// </summary>
    public partial struct ProfilePick
    {
        public UUID PickID;
        public UUID CreatorID;
        public string Name;
        public string Desc;
        public string SimName;
        public Vector3d PosGlobal;
    }

    /// <summary>
    /// A classified of an agent's profile.
    /// </summary>
    public partial struct ClassifiedAd
    {
        public UUID ClassifiedID;
        public UUID CreatorID;
        public string Name;
        public string Desc;
        public string SimName;
        public Vector3d PosGlobal;
    }

    public partial class PickInfoReplyEventArgs(UUID pickID, ProfilePick pick) : EventArgs
    {
        public UUID PickID { get; } = pickID;
        public ProfilePick Pick { get; } = pick;
    }

    public partial class ClassifiedInfoReplyEventArgs(UUID classifiedID, ClassifiedAd classified) : EventArgs
    {
        public UUID ClassifiedID { get; } = classifiedID;
        public ClassifiedAd Classified { get; } = classified;
    }

    public partial class AvatarManager
    {
        public event EventHandler<PickInfoReplyEventArgs> PickInfoReply;
        public event EventHandler<ClassifiedInfoReplyEventArgs> ClassifiedInfoReply;

        public void RequestPickInfo(UUID avatarID, UUID pickID)
        {
            Reply(() =>
            {
                if (World.FindAgent(avatarID)?.Picks.FirstOrDefault(pick => pick.Key == pickID) is not { } pick) return;
                PickInfoReply?.Invoke(this, new PickInfoReplyEventArgs(pickID, new ProfilePick
                {
                    PickID = pickID, CreatorID = avatarID, Name = pick.Name, Desc = pick.Description,
                    SimName = pick.Region, PosGlobal = Global(pick)
                }));
            });
        }

        public void RequestClassifiedInfo(UUID avatarID, UUID classifiedID)
        {
            Reply(() =>
            {
                if (World.FindAgent(avatarID)?.Classifieds.FirstOrDefault(entry => entry.Key == classifiedID) is not
                    { } classified) return;
                ClassifiedInfoReply?.Invoke(this, new ClassifiedInfoReplyEventArgs(classifiedID, new ClassifiedAd
                {
                    ClassifiedID = classifiedID, CreatorID = avatarID, Name = classified.Name,
                    Desc = classified.Description, SimName = classified.Region, PosGlobal = Global(classified)
                }));
            });
        }

        /// <summary>
        /// Where on the grid a profile entry's place lies.
        /// </summary>
        private Vector3d Global(StandIn.WorldProfileEntry entry)
        {
            var region = World.FindRegion(entry.Region);
            var at = new StandIn.WorldAgent { At = entry.At }.Position;
            return region is null ? Vector3d.Zero : new Vector3d(region.X * 256d + at.X, region.Y * 256d + at.Y, at.Z);
        }

        public event EventHandler<AvatarNotesReplyEventArgs> AvatarNotesReply;
        public event EventHandler<AvatarPicksReplyEventArgs> AvatarPicksReply;
        public event EventHandler<AvatarClassifiedReplyEventArgs> AvatarClassifiedReply;

        /// <summary>
        /// Asks the grid for the display names of agents; the callback gets the known ones and the
        /// keys it does not know, and is not called when it knows none.
        /// </summary>
        public Task GetDisplayNames(List<UUID> ids, Action<bool, AgentDisplayName[], UUID[]> callback,
            CancellationToken cancellationToken)
        {
            if (!Client.Network.Connected) return Task.CompletedTask;
            return Task.Run(() =>
            {
                AgentDisplayName[] names;
                UUID[] unknown;
                lock (World)
                {
                    var agents = ids.Distinct().Select(id => (id, agent: World.FindAgent(id))).ToList();
                    names = agents.Where(pair => pair.agent is not null).Select(pair => new AgentDisplayName
                    {
                        ID = pair.id, DisplayName = pair.agent.ShownName, LegacyFirstName = pair.agent.FirstName,
                        LegacyLastName = pair.agent.LastName,
                        UserName = $"{pair.agent.FirstName}.{pair.agent.LastName}".ToLowerInvariant(),
                        IsDefaultDisplayName = string.IsNullOrEmpty(pair.agent.DisplayName)
                    }).ToArray();
                    unknown = agents.Where(pair => pair.agent is null).Select(pair => pair.id).ToArray();
                }

                if (names.Length != 0) callback(true, names, unknown);
            }, cancellationToken);
        }

        /// <summary>
        /// Asks for the agent's own notes about another agent.
        /// </summary>
        public void RequestAvatarNotes(UUID avatarID)
        {
            Reply(() =>
            {
                if (World.FindAgent(avatarID) is null) return;
                AvatarNotesReply?.Invoke(this, new AvatarNotesReplyEventArgs(avatarID,
                    Agent.Notes.GetValueOrDefault(avatarID.ToString(), string.Empty)));
            });
        }

        public void RequestAvatarPicks(UUID avatarID)
        {
            Reply(() =>
            {
                if (World.FindAgent(avatarID) is { } agent)
                    AvatarPicksReply?.Invoke(this, new AvatarPicksReplyEventArgs(avatarID,
                        agent.Picks.ToDictionary(pick => pick.Key, pick => pick.Name)));
            });
        }

        public void RequestAvatarClassified(UUID avatarID)
        {
            Reply(() =>
            {
                if (World.FindAgent(avatarID) is { } agent)
                    AvatarClassifiedReply?.Invoke(this, new AvatarClassifiedReplyEventArgs(avatarID,
                        agent.Classifieds.ToDictionary(classified => classified.Key, classified => classified.Name)));
            });
        }
    }
}
