// Part of the stand-in for the OpenMetaverse library: the sounds the grid tells the agent of,
// those an object plays once and those it plays attached, with their changes of gain.
using System;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    [Flags]
    public enum SoundFlags : byte
    {
        None = 0,
        Loop = 1,
        SyncMaster = 2,
        SyncSlave = 4,
        SyncPending = 8,
        Queue = 16,
        Stop = 32
    }

    public partial class SoundTriggerEventArgs(Simulator simulator, UUID soundID, UUID ownerID, UUID objectID,
        UUID parentID, float gain) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public UUID SoundID { get; } = soundID;
        public UUID OwnerID { get; } = ownerID;
        public UUID ObjectID { get; } = objectID;
        public UUID ParentID { get; } = parentID;
        public float Gain { get; } = gain;
    }

    public partial class AttachedSoundEventArgs(Simulator simulator, UUID soundID, UUID ownerID, UUID objectID,
        float gain, SoundFlags flags) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public UUID SoundID { get; } = soundID;
        public UUID OwnerID { get; } = ownerID;
        public UUID ObjectID { get; } = objectID;
        public float Gain { get; } = gain;
        public SoundFlags Flags { get; } = flags;
    }

    public partial class AttachedSoundGainChangeEventArgs(Simulator simulator, UUID objectID, float gain) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public UUID ObjectID { get; } = objectID;
        public float Gain { get; } = gain;
    }

    public partial class SoundManager(GridClient client) : StandInManager(client)
    {
        public event EventHandler<SoundTriggerEventArgs> SoundTrigger;
        public event EventHandler<AttachedSoundEventArgs> AttachedSound;
        public event EventHandler<AttachedSoundGainChangeEventArgs> AttachedSoundGainChange;

        /// <summary>
        /// An object of the agent's region plays a sound: once ("trigger"), attached, or changes
        /// the gain of its attached sound ("gain").
        /// </summary>
        internal void Heard(string kind, WorldObject source, UUID sound, float gain, SoundFlags flags)
        {
            var simulator = Client.Network.CurrentSim;
            var owner = source.Owner is null ? UUID.Zero : UUID.Parse(source.Owner);
            var parent = simulator.Region.FindObject(source.Parent)?.Key ?? UUID.Zero;
            Reply(() =>
            {
                switch (kind)
                {
                    case "attached":
                        AttachedSound?.Invoke(this,
                            new AttachedSoundEventArgs(simulator, sound, owner, source.Key, gain, flags));
                        break;
                    case "gain":
                        AttachedSoundGainChange?.Invoke(this,
                            new AttachedSoundGainChangeEventArgs(simulator, source.Key, gain));
                        break;
                    default:
                        SoundTrigger?.Invoke(this,
                            new SoundTriggerEventArgs(simulator, sound, owner, source.Key, parent, gain));
                        break;
                }
            });
        }
    }

    public partial class GridClient
    {
        private SoundManager _sound;
        public SoundManager Sound => _sound ??= new SoundManager(this);
    }
}
