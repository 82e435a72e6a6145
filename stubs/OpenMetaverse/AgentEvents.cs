// Part of the stand-in for the OpenMetaverse library: what the stand-in grid tells the client back
// after the agent's own actions: a change of seat, the animations it plays, a finished bake, the
// effects it shows, a payment's transaction, and the wind of its region.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class AvatarSitChangedEventArgs(Simulator simulator, Avatar avatar, uint sittingOn, uint oldSeat)
        : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public Avatar Avatar { get; } = avatar;
        public uint SittingOn { get; } = sittingOn;
        public uint OldSeat { get; } = oldSeat;
    }

    public partial class AnimationsChangedEventArgs(Dictionary<UUID, int> animations) : EventArgs
    {
        public Dictionary<UUID, int> Animations { get; } = animations;
    }

    public partial class AvatarAnimationEventArgs(UUID avatarID, List<UUID> animations) : EventArgs
    {
        public UUID AvatarID { get; } = avatarID;
        public List<UUID> Animations { get; } = animations;
    }

    public partial class AvatarAppearanceEventArgs(Simulator simulator, UUID avatarID, int appearanceVersion,
        int cofVersion, Vector3 appearanceHover) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public UUID AvatarID { get; } = avatarID;
        public int AppearanceVersion { get; } = appearanceVersion;
        public int COFVersion { get; } = cofVersion;
        public Vector3 AppearanceHover { get; } = appearanceHover;
    }

    public enum EffectType : byte
    {
        Text,
        Icon,
        Connector,
        FlexibleObject,
        AnimalControls,
        AnimationObject,
        Cloth,
        Beam,
        Glow,
        Point,
        Trail,
        Sphere,
        Spiral,
        Edit,
        LookAt,
        PointAt
    }

    public partial class ViewerEffectEventArgs(EffectType type, Simulator simulator, UUID sourceID, UUID targetID,
        Vector3d targetPosition, float duration, UUID effectID) : EventArgs
    {
        public EffectType Type { get; } = type;
        public Simulator Simulator { get; } = simulator;
        public UUID SourceID { get; } = sourceID;
        public UUID TargetID { get; } = targetID;
        public Vector3d TargetPosition { get; } = targetPosition;
        public float Duration { get; } = duration;
        public UUID EffectID { get; } = effectID;
    }

    public partial class ViewerEffectPointAtEventArgs(Simulator simulator, UUID sourceID, UUID targetID,
        Vector3d targetPosition, PointAtType pointType, float duration, UUID effectID) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public UUID SourceID { get; } = sourceID;
        public UUID TargetID { get; } = targetID;
        public Vector3d TargetPosition { get; } = targetPosition;
        public PointAtType PointType { get; } = pointType;
        public float Duration { get; } = duration;
        public UUID EffectID { get; } = effectID;
    }

    public partial class ViewerEffectLookAtEventArgs(Simulator simulator, UUID sourceID, UUID targetID,
        Vector3d targetPosition, LookAtType lookType, float duration, UUID effectID) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public UUID SourceID { get; } = sourceID;
        public UUID TargetID { get; } = targetID;
        public Vector3d TargetPosition { get; } = targetPosition;
        public LookAtType LookType { get; } = lookType;
        public float Duration { get; } = duration;
        public UUID EffectID { get; } = effectID;
    }

    public enum MoneyTransactionType
    {
        None = 0,
        Gift = 5001,
        PayObject = 5008,
        GroupLiability = 6001
    }

    public partial class TransactionInfo
    {
        public int TransactionType;
        public UUID SourceID;
        public bool IsSourceGroup;
        public UUID DestID;
        public bool IsDestGroup;
        public int Amount;
        public string ItemDescription;
    }

    public partial class MoneyBalanceReplyEventArgs(UUID transactionID, bool success, int balance,
        int metersCredit, int metersCommitted, TransactionInfo transactionInfo, string description) : EventArgs
    {
        public UUID TransactionID { get; } = transactionID;
        public bool Success { get; } = success;
        public int Balance { get; } = balance;
        public int MetersCredit { get; } = metersCredit;
        public int MetersCommitted { get; } = metersCommitted;
        public TransactionInfo TransactionInfo { get; } = transactionInfo;
        public string Description { get; } = description;
    }

    public partial class ObjectManager
    {
        public event EventHandler<AvatarSitChangedEventArgs> AvatarSitChanged;

        internal void SitChanged(Simulator simulator, Avatar avatar, uint sittingOn, uint oldSeat)
        {
            AvatarSitChanged?.Invoke(this, new AvatarSitChangedEventArgs(simulator, avatar, sittingOn, oldSeat));
        }
    }

    public partial class AvatarManager
    {
        public event EventHandler<AvatarAnimationEventArgs> AvatarAnimation;
        public event EventHandler<AvatarAppearanceEventArgs> AvatarAppearance;
        public event EventHandler<ViewerEffectEventArgs> ViewerEffect;
        public event EventHandler<ViewerEffectPointAtEventArgs> ViewerEffectPointAt;
        public event EventHandler<ViewerEffectLookAtEventArgs> ViewerEffectLookAt;

        internal void Animated(UUID avatar, List<UUID> animations)
        {
            AvatarAnimation?.Invoke(this, new AvatarAnimationEventArgs(avatar, animations));
        }

        internal void Appeared(Simulator simulator, WorldAgent agent)
        {
            AvatarAppearance?.Invoke(this, new AvatarAppearanceEventArgs(simulator, agent.Key, agent.Bakes,
                agent.Bakes, new Vector3(0f, 0f, agent.HoverHeight)));
        }

        /// <summary>
        /// The region shows an effect to those in it, the agent that made it too.
        /// </summary>
        internal void Effected(Simulator simulator, UUID id, string kind, UUID source, UUID target, Vector3d offset,
            float duration)
        {
            switch (kind)
            {
                case nameof(AgentManager.PointAtEffect):
                    ViewerEffectPointAt?.Invoke(this, new ViewerEffectPointAtEventArgs(simulator, source, target,
                        offset, PointAtType.Select, duration, id));
                    break;
                case nameof(AgentManager.LookAtEffect):
                    ViewerEffectLookAt?.Invoke(this, new ViewerEffectLookAtEventArgs(simulator, source, target,
                        offset, LookAtType.Focus, duration, id));
                    break;
                default:
                    ViewerEffect?.Invoke(this, new ViewerEffectEventArgs(
                        kind == nameof(AgentManager.BeamEffect) ? EffectType.Beam : EffectType.Sphere, simulator,
                        source, target, offset, duration, id));
                    break;
            }
        }
    }

    public partial class AgentManager
    {
        public Quaternion SimRotation => Agent?.Rotation ?? Quaternion.Identity;

        public event EventHandler<AnimationsChangedEventArgs> AnimationsChanged;
        public event EventHandler<MoneyBalanceReplyEventArgs> MoneyBalanceReply;

        /// <summary>
        /// The region tells the agent, and those around it, that it sits on another seat or stood up.
        /// </summary>
        internal void SitChanged(WorldAgent agent, uint seat)
        {
            var oldSeat = agent.Seat;
            if (oldSeat == seat || _client.Network.CurrentSim is not { } simulator) return;
            var avatar = agent.ToAvatar(simulator.Region);
            Reply(() => _client.Objects.SitChanged(simulator, avatar, seat, oldSeat));
        }

        /// <summary>
        /// The region tells the agent the animations it now plays, and those around it too.
        /// </summary>
        private void Animated()
        {
            Reply(() =>
            {
                AnimationsChanged?.Invoke(this, new AnimationsChangedEventArgs(SignaledAnimations.Copy()));
                _client.Avatars.Animated(AgentID, Agent.Animations.Keys.ToList());
            });
        }

        /// <summary>
        /// The region shows the effect the agent made.
        /// </summary>
        private void Effected(UUID id, string kind, UUID source, UUID target, Vector3d offset, float duration)
        {
            Reply(() => _client.Avatars.Effected(_client.Network.CurrentSim, id, kind, source, target, offset,
                duration));
        }

        /// <summary>
        /// The grid tells the agent how a payment went, with its balance after it.
        /// </summary>
        private void Paid(WorldTransaction transaction, bool success)
        {
            MoneyBalanceReply?.Invoke(this, new MoneyBalanceReplyEventArgs(UUID.Random(), success, Agent.Balance, 0, 0,
                new TransactionInfo
                {
                    TransactionType = (int)MoneyTransactionType.Gift, SourceID = transaction.From,
                    DestID = transaction.To, Amount = transaction.Amount, ItemDescription = transaction.Description,
                    IsDestGroup = World.FindGroup(transaction.To) is not null
                }, transaction.Description));
        }
    }

    public partial class AppearanceManager
    {
        /// <summary>
        /// The region shows the agent's new appearance to those in it, the agent too.
        /// </summary>
        private void Baked()
        {
            Client.Avatars.Appeared(Client.Network.CurrentSim, Agent);
        }
    }

    public partial class AgentCamera
    {
        /// <summary>
        /// Places the camera at a position, looking at a target.
        /// </summary>
        public void LookAt(Vector3 position, Vector3 target)
        {
            Position = position;
            if (target != position) AtAxis = Vector3.Normalize(target - position);
        }
    }

    public partial class Simulator
    {
        /// <summary>
        /// The wind over the region, one vector a patch of 16 by 16 metres; null unless the client
        /// keeps the land patches.
        /// </summary>
        public Vector2[] WindSpeeds => Client.Settings.STORE_LAND_PATCHES
            ? Enumerable.Repeat(Region.Wind, 256).ToArray()
            : null;
    }
}

namespace OpenMetaverse.Primitives
{
    public partial class Primitive
    {
        public Vector3 Velocity;
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class WorldRegion
    {
        /// <summary>
        /// The wind over the region, in metres a second.
        /// </summary>
        public Vector2 Wind { get; set; }
    }
}
