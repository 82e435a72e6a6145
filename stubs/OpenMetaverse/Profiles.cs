// Part of the stand-in for the OpenMetaverse library: the agent's own profile, interests, picks and
// classifieds, kept in the stand-in grid's world.
using System.Collections.Generic;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class DirectoryManager
    {
        public enum ClassifiedCategories
        {
            Any,
            Shopping,
            LandRental,
            PropertyRental,
            SpecialAttraction,
            NewProducts,
            Employment,
            Wanted,
            Service,
            Personal
        }
    }

    public partial class AgentManager
    {
        public void UpdateProfile(Avatar.AvatarProperties properties)
        {
            Update(profile =>
            {
                profile.About = properties.AboutText;
                profile.FirstLife = properties.FirstLifeText;
                profile.URL = properties.ProfileURL;
                profile.Image = properties.ProfileImage.ToString();
                profile.FirstLifeImage = properties.FirstLifeImage.ToString();
                profile.AllowPublish = properties.AllowPublish;
                profile.MaturePublish = properties.MaturePublish;
            });
        }

        public void UpdateInterests(Avatar.Interests interests)
        {
            Update(profile =>
            {
                profile.WantToMask = interests.WantToMask;
                profile.WantToText = interests.WantToText;
                profile.SkillsMask = interests.SkillsMask;
                profile.SkillsText = interests.SkillsText;
                profile.Languages = interests.LanguagesText;
            });
        }

        /// <summary>
        /// Adds the pick, or changes the agent's pick of that key.
        /// </summary>
        public void PickInfoUpdate(UUID pickID, bool topPick, UUID parcelID, string name, Vector3d globalPosition,
            UUID textureID, string description)
        {
            Update(_ =>
            {
                Agent.Picks.RemoveAll(pick => pick.Key == pickID);
                Agent.Picks.Add(new WorldPick
                {
                    ID = pickID.ToString(), Name = name, Description = description, Top = topPick,
                    Parcel = parcelID.ToString(), Texture = textureID.ToString(),
                    At = [globalPosition.X, globalPosition.Y, globalPosition.Z]
                });
            });
        }

        public void PickDelete(UUID pickID)
        {
            Update(_ => Agent.Picks.RemoveAll(pick => pick.Key == pickID));
        }

        /// <summary>
        /// Adds the classified, or changes the agent's classified of that key.
        /// </summary>
        public void UpdateClassifiedInfo(UUID classifiedID, DirectoryManager.ClassifiedCategories category,
            UUID snapshotID, int price, Vector3d position, string name, string description, bool autoRenew)
        {
            Update(_ =>
            {
                Agent.Classifieds.RemoveAll(classified => classified.Key == classifiedID);
                Agent.Classifieds.Add(new WorldClassified
                {
                    ID = classifiedID.ToString(), Name = name, Description = description, Category = category,
                    Snapshot = snapshotID.ToString(), Price = price, AutoRenew = autoRenew,
                    At = [position.X, position.Y, position.Z]
                });
            });
        }

        public void DeleteClassfied(UUID classifiedID)
        {
            Update(_ => Agent.Classifieds.RemoveAll(classified => classified.Key == classifiedID));
        }

        private void Update(System.Action<WorldProfile> update)
        {
            if (!_client.Network.Connected) return;
            lock (World) update(Agent.Profile);
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public class WorldProfile
    {
        public string About { get; set; } = string.Empty;
        public string FirstLife { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string Image { get; set; }
        public string FirstLifeImage { get; set; }
        public bool AllowPublish { get; set; }
        public bool MaturePublish { get; set; }
        public uint WantToMask { get; set; }
        public string WantToText { get; set; } = string.Empty;
        public uint SkillsMask { get; set; }
        public string SkillsText { get; set; } = string.Empty;
        public string Languages { get; set; } = string.Empty;
    }

    public class WorldPick
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Top { get; set; }
        public string Parcel { get; set; }
        public string Texture { get; set; }
        public double[] At { get; set; }
        public UUID Key => UUID.Parse(ID);
    }

    public class WorldClassified
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DirectoryManager.ClassifiedCategories Category { get; set; }
        public string Snapshot { get; set; }
        public int Price { get; set; }
        public bool AutoRenew { get; set; }
        public double[] At { get; set; }
        public UUID Key => UUID.Parse(ID);
    }

    public partial class WorldAgent
    {
        public WorldProfile Profile { get; set; } = new();
        public List<WorldPick> Picks { get; set; } = new();
        public List<WorldClassified> Classifieds { get; set; } = new();
    }
}
