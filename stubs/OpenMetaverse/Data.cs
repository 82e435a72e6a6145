// Part of the stand-in for the OpenMetaverse library: the data types the grid hands out.
using System;
using System.Collections;
using System.Collections.Generic;

namespace OpenMetaverse
{
    /// <summary>
    /// A dictionary that may be read and written from several threads.
    /// </summary>
    public partial class LockingDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly Dictionary<TKey, TValue> _dictionary = new();

        public int Count
        {
            get
            {
                lock (_dictionary) return _dictionary.Count;
            }
        }

        public IEnumerable<TKey> Keys => Copy().Keys;

        public TValue this[TKey key]
        {
            get
            {
                lock (_dictionary) return _dictionary[key];
            }
            set
            {
                lock (_dictionary) _dictionary[key] = value;
            }
        }

        public Dictionary<TKey, TValue> Copy()
        {
            lock (_dictionary) return new Dictionary<TKey, TValue>(_dictionary);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_dictionary) return _dictionary.TryGetValue(key, out value);
        }

        public bool ContainsKey(TKey key)
        {
            lock (_dictionary) return _dictionary.ContainsKey(key);
        }

        public bool Remove(TKey key)
        {
            lock (_dictionary) return _dictionary.Remove(key);
        }

        public void Clear()
        {
            lock (_dictionary) _dictionary.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return Copy().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Flags]
    public enum PermissionMask : uint
    {
        None = 0,
        Transfer = 1 << 13,
        Modify = 1 << 14,
        Copy = 1 << 15,
        Export = 1 << 16,
        Move = 1 << 19,
        Damage = 1 << 20,
        All = 0x7FFFFFFF
    }

    public partial struct Permissions : IEquatable<Permissions>
    {
        public PermissionMask BaseMask;
        public PermissionMask EveryoneMask;
        public PermissionMask GroupMask;
        public PermissionMask NextOwnerMask;
        public PermissionMask OwnerMask;

        public static readonly Permissions NoPermissions = new();

        public Permissions(uint baseMask, uint everyoneMask, uint groupMask, uint nextOwnerMask, uint ownerMask)
        {
            BaseMask = (PermissionMask)baseMask;
            EveryoneMask = (PermissionMask)everyoneMask;
            GroupMask = (PermissionMask)groupMask;
            NextOwnerMask = (PermissionMask)nextOwnerMask;
            OwnerMask = (PermissionMask)ownerMask;
        }

        public bool Equals(Permissions other)
        {
            return BaseMask == other.BaseMask && EveryoneMask == other.EveryoneMask &&
                   GroupMask == other.GroupMask && NextOwnerMask == other.NextOwnerMask &&
                   OwnerMask == other.OwnerMask;
        }

        public override bool Equals(object obj)
        {
            return obj is Permissions other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(BaseMask, EveryoneMask, GroupMask, NextOwnerMask, OwnerMask);
        }

        public static bool operator ==(Permissions a, Permissions b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Permissions a, Permissions b)
        {
            return !a.Equals(b);
        }
    }

    public enum ChatType : byte
    {
        Whisper = 0,
        Normal = 1,
        Shout = 2,
        StartTyping = 4,
        StopTyping = 5,
        Debug = 6,
        OwnerSay = 8,
        RegionSayTo = 9,
        RegionSay = 255
    }

    public enum ChatAudible : sbyte
    {
        Not = -1,
        Barely = 0,
        Fully = 1
    }

    public enum ChatSourceType : byte
    {
        System = 0,
        Agent = 1,
        Object = 2
    }

    public partial class ChatEventArgs(Simulator simulator, string message, ChatAudible audibleLevel, ChatType type,
        ChatSourceType sourceType, string fromName, UUID sourceID, UUID ownerID, Vector3 position) : EventArgs
    {
        public Simulator Simulator { get; } = simulator;
        public string Message { get; } = message;
        public ChatAudible AudibleLevel { get; } = audibleLevel;
        public ChatType Type { get; } = type;
        public ChatSourceType SourceType { get; } = sourceType;
        public string FromName { get; } = fromName;
        public UUID SourceID { get; } = sourceID;
        public UUID OwnerID { get; } = ownerID;
        public Vector3 Position { get; } = position;
    }

    public partial class InstantMessage
    {
        public UUID FromAgentID;
        public string FromAgentName;
        public UUID ToAgentID;
        public UUID RegionID;
        public Vector3 Position;
        public InstantMessageDialog Dialog;
        public bool GroupIM;
        public UUID IMSessionID;
        public DateTime Timestamp;
        public string Message;
        public InstantMessageOnline Offline;
        public byte[] BinaryBucket;
    }

    public partial class InstantMessageEventArgs(InstantMessage im, Simulator simulator) : EventArgs
    {
        public InstantMessage IM { get; } = im;
        public Simulator Simulator { get; } = simulator;
    }

    public partial class EstateTask
    {
        public UUID TaskID;
        public uint TaskLocalID;
        public string TaskName;
        public string OwnerName;
        public float Score;
        public float MonoScore;
        public Vector3 Position;
    }

    public enum MuteType
    {
        ByName = 0,
        Resident = 1,
        Object = 2,
        Group = 3,
        External = 4
    }

    [Flags]
    public enum MuteFlags
    {
        Default = 0,
        TextChat = 1,
        VoiceChat = 2,
        Particles = 4,
        ObjectSounds = 8,
        All = 15
    }

    public partial class MuteEntry
    {
        public MuteType Type;
        public UUID ID;
        public string Name;
        public MuteFlags Flags;
    }

    [Flags]
    public enum FriendRights
    {
        None = 0,
        CanSeeOnline = 1,
        CanSeeOnMap = 2,
        CanModifyObjects = 4
    }

    public partial class FriendInfo
    {
        public UUID UUID { get; internal set; }
        public string Name { get; internal set; }
        public bool IsOnline { get; internal set; }
        public FriendRights TheirFriendRights { get; internal set; }
        public FriendRights MyFriendRights { get; internal set; }
        public bool CanSeeThemOnMap => (TheirFriendRights & FriendRights.CanSeeOnMap) != 0;
        public bool CanSeeThemOnline => (TheirFriendRights & FriendRights.CanSeeOnline) != 0;
    }

    public partial class FriendFoundReplyEventArgs(UUID agentID, ulong regionHandle, Vector3 location) : EventArgs
    {
        public UUID AgentID { get; } = agentID;
        public ulong RegionHandle { get; } = regionHandle;
        public Vector3 Location { get; } = location;
    }

    public partial class Group
    {
        public UUID ID;
        public string Name;
        public string Charter;
        public UUID FounderID;
        public UUID OwnerRole;
        public UUID InsigniaID;
        public int MembershipFee;
        public bool OpenEnrollment;
        public bool ShowInList;
        public bool AllowPublish;
        public bool MaturePublish;
        public int GroupMembershipCount;
        public int GroupRolesCount;
        public bool AcceptNotices;
        public bool ListInProfile;
        public ulong Powers;
        public string MemberTitle;

        public override string ToString()
        {
            return Name;
        }
    }

    public partial class GroupMember
    {
        public UUID ID;
        public int Contribution;
        public string OnlineStatus;
        public ulong Powers;
        public string Title;
        public bool IsOwner;

        public GroupMember(UUID id)
        {
            ID = id;
        }
    }

    public partial class InventoryBase
    {
        public UUID UUID;
        public UUID ParentUUID;
        public string Name;
        public UUID OwnerID;

        public InventoryBase(UUID itemID)
        {
            UUID = itemID;
        }
    }

    public partial class InventoryFolder(UUID itemID) : InventoryBase(itemID);

    public partial class InventoryItem(UUID itemID) : InventoryBase(itemID)
    {
        public UUID AssetUUID;
        public UUID CreatorID;
        public string Description;
        public Permissions Permissions;
    }

    public partial class InventoryObjectOfferedEventArgs(InstantMessage offer, UUID objectID, bool fromTask, Simulator simulator)
        : EventArgs
    {
        public bool Accept { get; set; }
        public UUID FolderID { get; set; }
        public InstantMessage Offer { get; } = offer;
        public UUID ObjectID { get; } = objectID;
        public bool FromTask { get; } = fromTask;
        public Simulator Simulator { get; } = simulator;
    }
}

namespace OpenMetaverse.Packets
{
    /// <summary>
    /// The grid's wire packets; the stand-in grid is in-process and sends none.
    /// </summary>
    public abstract class Packet;
}
