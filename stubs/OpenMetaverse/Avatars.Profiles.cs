// Part of the stand-in for the OpenMetaverse library: the profiles and interests of agents,
// answered from the stand-in grid's world.
using System;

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

    public partial class AvatarManager
    {
        public event EventHandler<AvatarPropertiesReplyEventArgs> AvatarPropertiesReply;
        public event EventHandler<AvatarInterestsReplyEventArgs> AvatarInterestsReply;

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
    }
}
