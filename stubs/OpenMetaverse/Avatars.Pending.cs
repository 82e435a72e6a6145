// Part of the stand-in for the OpenMetaverse library: the profiles, picks and classifieds of
// agents, answered from the stand-in grid's world.
// pending: owned by issue 9 (avatars)
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenMetaverse
{
    public partial class Avatar
    {
        public partial struct AvatarProperties
        {
            public string AboutText;
            public string FirstLifeText;
            public string ProfileURL;
            public UUID ProfileImage;
            public UUID FirstLifeImage;
            public bool AllowPublish;
            public bool MaturePublish;
        }

        public partial struct Interests
        {
            public uint WantToMask;
            public string WantToText;
            public uint SkillsMask;
            public string SkillsText;
            public string LanguagesText;
        }
    }

    public partial class AvatarPropertiesReplyEventArgs(UUID avatarID, Avatar.AvatarProperties properties) : EventArgs
    {
        public UUID AvatarID { get; } = avatarID;
        public Avatar.AvatarProperties Properties { get; } = properties;
    }

    public partial class AvatarInterestsReplyEventArgs(UUID avatarID, Avatar.Interests interests) : EventArgs
    {
        public UUID AvatarID { get; } = avatarID;
        public Avatar.Interests Interests { get; } = interests;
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

    public partial class AvatarManager
    {
        public event EventHandler<AvatarPropertiesReplyEventArgs> AvatarPropertiesReply;
        public event EventHandler<AvatarInterestsReplyEventArgs> AvatarInterestsReply;
        public event EventHandler<AvatarPicksReplyEventArgs> AvatarPicksReply;
        public event EventHandler<AvatarClassifiedReplyEventArgs> AvatarClassifiedReply;

        /// <summary>
        /// Answers an agent's profile and interests.
        /// </summary>
        public void RequestAvatarProperties(UUID avatarID)
        {
            Reply(() =>
            {
                if (World.FindAgent(avatarID)?.Profile is not { } profile) return;
                AvatarPropertiesReply?.Invoke(this, new AvatarPropertiesReplyEventArgs(avatarID,
                    new Avatar.AvatarProperties
                    {
                        AboutText = profile.About, FirstLifeText = profile.FirstLife, ProfileURL = profile.URL,
                        ProfileImage = profile.Image is null ? UUID.Zero : UUID.Parse(profile.Image),
                        FirstLifeImage = profile.FirstLifeImage is null ? UUID.Zero : UUID.Parse(profile.FirstLifeImage),
                        AllowPublish = profile.AllowPublish, MaturePublish = profile.MaturePublish
                    }));
                AvatarInterestsReply?.Invoke(this, new AvatarInterestsReplyEventArgs(avatarID, new Avatar.Interests
                {
                    WantToMask = profile.WantToMask, WantToText = profile.WantToText, SkillsMask = profile.SkillsMask,
                    SkillsText = profile.SkillsText, LanguagesText = profile.Languages
                }));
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
