// Part of the stand-in for the OpenMetaverse library: the agent's appearance (what it wears and
// its bakes), its animations, hover height and viewer effects, kept in the stand-in grid's world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class AppearanceSetEventArgs(bool success) : EventArgs
    {
        public bool Success { get; } = success;
    }

    public partial class AppearanceManager(GridClient client) : StandInManager(client)
    {
        /// <summary>
        /// The body parts a bake needs.
        /// </summary>
        private static readonly WearableType[] BodyParts =
            [WearableType.Shape, WearableType.Skin, WearableType.Hair, WearableType.Eyes];

        public event EventHandler<AppearanceSetEventArgs> AppearanceSet;

        /// <summary>
        /// The attachment point of each worn object, by the key of its inventory item.
        /// </summary>
        public Dictionary<UUID, AttachmentPoint> GetAttachmentsByItemId()
        {
            if (World is null) return new Dictionary<UUID, AttachmentPoint>();
            lock (World)
                return Agent.Attachments.GroupBy(attachment => attachment.ItemKey)
                    .ToDictionary(group => group.Key, group => group.First().Point);
        }

        /// <summary>
        /// Wears an object of the agent's inventory on a point; replacing takes off what the point held.
        /// </summary>
        public void Attach(InventoryItem item, AttachmentPoint point, bool replace)
        {
            if (World is null) return;
            lock (World)
            {
                if (Agent.Item(item.UUID) is null) return;
                if (point == AttachmentPoint.Default) point = AttachmentPoint.RightHand;
                Agent.Attachments.RemoveAll(attachment =>
                    attachment.ItemKey == item.UUID || replace && attachment.Point == point);
                Agent.Attachments.Add(new WorldAttachment
                    { ID = UUID.Random().ToString(), Item = item.UUID.ToString(), Point = point });
            }
        }

        public void Detach(InventoryItem item)
        {
            if (World is null) return;
            lock (World) Agent.Attachments.RemoveAll(attachment => attachment.ItemKey == item.UUID);
        }

        /// <summary>
        /// Wears the wearables and attaches the objects; replacing takes off what held their
        /// wearable type or point.
        /// </summary>
        public void AddToOutfit(List<InventoryItem> items, bool replace)
        {
            if (World is null) return;
            lock (World)
                foreach (var item in items)
                    switch (item)
                    {
                        case InventoryWearable wearable when Agent.Item(item.UUID) is not null:
                            if (replace)
                                Agent.Wearing.RemoveAll(worn =>
                                    Agent.Item(UUID.Parse(worn)) is not { } wornItem ||
                                    wornItem.Wearable == wearable.WearableType);
                            if (!Agent.Wearing.Contains(item.UUID.ToString())) Agent.Wearing.Add(item.UUID.ToString());
                            break;
                        case InventoryObject or InventoryAttachment:
                            Attach(item, AttachmentPoint.Default, replace);
                            break;
                    }
        }

        /// <summary>
        /// Wears exactly the given items: worn objects of the inventory not among them are taken
        /// off, the others kept on their points; temporary attachments stay.
        /// </summary>
        public Task ReplaceOutfit(List<InventoryItem> items, bool safe, CancellationToken cancellationToken)
        {
            if (World is null) return Task.CompletedTask;
            lock (World)
            {
                var keys = items.Select(item => item.UUID).ToHashSet();
                Agent.Wearing.Clear();
                Agent.Attachments.RemoveAll(attachment =>
                    !keys.Contains(attachment.ItemKey) && Agent.Item(attachment.ItemKey) is not null);
                AddToOutfit(items.Where(item => Agent.Attachments.All(a => a.ItemKey != item.UUID)).ToList(), false);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Bakes the worn appearance; a bake fails when a body part is missing.
        /// </summary>
        public void RequestSetAppearance(bool forceRebake)
        {
            Reply(() =>
            {
                var worn = Agent.Wearing.Select(key => Agent.Item(UUID.Parse(key))?.Wearable).ToHashSet();
                var success = BodyParts.All(part => worn.Contains(part));
                if (success) ++Agent.Bakes;
                AppearanceSet?.Invoke(this, new AppearanceSetEventArgs(success));
                if (success) Baked();
            });
        }
    }

    public enum LookAtType : byte
    {
        None,
        Idle,
        AutoListen,
        FreeLook,
        Respond,
        Hover,
        Conversation,
        Select,
        Focus,
        Mouselook,
        Clear
    }

    public enum PointAtType : byte
    {
        None,
        Select,
        Grab,
        Clear
    }

    public partial class AgentPreferences
    {
        public float HoverHeight { get; init; }
    }

    public partial class AgentManager
    {
        /// <summary>
        /// The animations the agent plays, with their sequence numbers, as the grid last told them.
        /// </summary>
        public LockingDictionary<UUID, int> SignaledAnimations
        {
            get
            {
                var animations = new LockingDictionary<UUID, int>();
                if (World is null || Agent is null) return animations;
                lock (World)
                    foreach (var (id, sequence) in Agent.Animations)
                        animations[id] = sequence;
                return animations;
            }
        }

        public void AnimationStart(UUID animation, bool reliable)
        {
            Animate(new Dictionary<UUID, bool> { { animation, true } }, reliable);
        }

        public void AnimationStop(UUID animation, bool reliable)
        {
            Animate(new Dictionary<UUID, bool> { { animation, false } }, reliable);
        }

        public void Animate(Dictionary<UUID, bool> animations, bool reliable)
        {
            if (World is null) return;
            lock (World)
                foreach (var (id, start) in animations)
                    if (!start) Agent.Animations.Remove(id);
                    else Agent.Animations[id] = ++Agent.AnimationSequence;
            Animated();
        }

        public Task GetAgentPreferences(Action<bool, AgentPreferences> callback, CancellationToken cancellationToken)
        {
            Reply(() => callback(true, new AgentPreferences { HoverHeight = Agent.HoverHeight }));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the hover height; the grid keeps it within -2 and 2 metres.
        /// </summary>
        public Task SetAgentHoverZOffset(float offset, Action<bool, string> callback, CancellationToken cancellationToken)
        {
            Reply(() =>
            {
                var success = offset is >= -2f and <= 2f;
                if (success) Agent.HoverHeight = offset;
                callback(success, success ? "ok" : "out of range");
            });
            return Task.CompletedTask;
        }

        public void LookAtEffect(UUID sourceAvatar, UUID targetObject, Vector3d globalOffset, LookAtType type,
            UUID effectID)
        {
            Effect(effectID, nameof(LookAtEffect), sourceAvatar, targetObject, globalOffset, 0f, type == LookAtType.Idle);
        }

        public void PointAtEffect(UUID sourceAvatar, UUID targetObject, Vector3d globalOffset, PointAtType type,
            UUID effectID)
        {
            Effect(effectID, nameof(PointAtEffect), sourceAvatar, targetObject, globalOffset, 0f, type == PointAtType.None);
        }

        public void SphereEffect(Vector3d globalOffset, Color4 color, float duration, UUID effectID)
        {
            Effect(effectID, nameof(SphereEffect), AgentID, UUID.Zero, globalOffset, duration, duration == 0f);
        }

        public void BeamEffect(UUID sourceAvatar, UUID targetObject, Vector3d globalOffset, Color4 color,
            float duration, UUID effectID)
        {
            Effect(effectID, nameof(BeamEffect), sourceAvatar, targetObject, globalOffset, duration, duration == 0f);
        }

        /// <summary>
        /// Shows an effect in the world; an idle look, a point at nothing or a zero duration ends it.
        /// </summary>
        private void Effect(UUID id, string kind, UUID source, UUID target, Vector3d offset, float duration, bool end)
        {
            if (World is null) return;
            lock (World)
                if (end) World.Effects.Remove(id);
                else
                    World.Effects[id] = new WorldEffect
                        { Kind = kind, Source = source, Target = target, Offset = offset, Duration = duration };
            if (!end) Effected(id, kind, source, target, offset, duration);
        }
    }

    public partial class Settings
    {
        public Color4 DEFAULT_EFFECT_COLOR = new(1f, 1f, 1f, 1f);
    }

    public partial class GridClient
    {
        private AppearanceManager _appearance;
        public AppearanceManager Appearance => _appearance ??= new AppearanceManager(this);
    }
}

namespace OpenMetaverse
{
    /// <summary>
    /// The grid's built-in animations, which every agent has without an inventory item.
    /// </summary>
    public static class Animations
    {
        public static readonly UUID AWAY = BuiltIn(nameof(AWAY));
        public static readonly UUID BUSY = BuiltIn(nameof(BUSY));
        public static readonly UUID STAND = BuiltIn(nameof(STAND));
        public static readonly UUID SIT = BuiltIn(nameof(SIT));
        public static readonly UUID TYPE = BuiltIn(nameof(TYPE));
        public static readonly UUID WALK = BuiltIn(nameof(WALK));

        /// <summary>
        /// A built-in animation's key: the MD5 of its name.
        /// </summary>
        private static UUID BuiltIn(string name)
        {
            return new UUID(new System.Guid(System.Security.Cryptography.MD5.HashData(
                System.Text.Encoding.UTF8.GetBytes($"animation {name}"))));
        }
    }
}
