// Part of the stand-in for the OpenMetaverse library: what the stand-in grid's agents wear,
// play and show: attachments, worn wearables, animations, hover height and viewer effects.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using OpenMetaverse.Primitives;

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        private static uint _lastLocalID;

        /// <summary>
        /// A region-wide number for a new object, as a region hands out.
        /// </summary>
        public static uint NextLocalID()
        {
            return Interlocked.Increment(ref _lastLocalID);
        }

        /// <summary>
        /// The viewer effects agents show, by effect key.
        /// </summary>
        [JsonIgnore]
        public Dictionary<UUID, WorldEffect> Effects { get; } = new();
    }

    public partial class WorldAgent
    {
        public List<WorldAttachment> Attachments { get; set; } = new();

        /// <summary>
        /// The keys of the wearables (body parts and clothing) the agent wears.
        /// </summary>
        public List<string> Wearing { get; set; } = new();

        public float HoverHeight { get; set; }

        /// <summary>
        /// The animations the agent plays, with the sequence number each started at.
        /// </summary>
        [JsonIgnore]
        public Dictionary<UUID, int> Animations { get; } = new();

        [JsonIgnore] public int AnimationSequence { get; set; }

        /// <summary>
        /// How many times the agent's appearance was baked.
        /// </summary>
        [JsonIgnore]
        public int Bakes { get; set; }

        public WorldInventory Item(UUID id)
        {
            return Inventory.FirstOrDefault(entry => entry.Key == id);
        }
    }

    /// <summary>
    /// An object worn on an attachment point, made from an inventory item.
    /// </summary>
    public class WorldAttachment
    {
        public string ID { get; set; }
        public string Item { get; set; }
        public AttachmentPoint Point { get; set; }
        [JsonIgnore] public uint LocalID { get; } = World.NextLocalID();
        public UUID Key => UUID.Parse(ID);
        public UUID ItemKey => UUID.Parse(Item);

        /// <summary>
        /// The worn object as the region shows it: a child of its wearer naming its inventory item.
        /// </summary>
        public Primitive ToPrimitive(WorldAgent wearer, ulong regionHandle)
        {
            return new Primitive
            {
                ID = Key, LocalID = LocalID, ParentID = wearer.LocalID, OwnerID = wearer.Key,
                RegionHandle = regionHandle, NameValues = [new NameValue("AttachItemID", Item)]
            };
        }
    }

    public class WorldEffect
    {
        public string Kind;
        public UUID Source;
        public UUID Target;
        public Vector3d Offset;
        public float Duration;
    }
}
