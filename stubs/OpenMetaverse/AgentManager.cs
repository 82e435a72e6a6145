// Part of the stand-in for the OpenMetaverse library: the logged-in agent (Self).
using System;
using System.Linq;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public enum InstantMessageDialog : byte
    {
        MessageFromAgent,
        MessageBox,
        GroupInvitation,
        InventoryOffered,
        InventoryAccepted,
        InventoryDeclined,
        TaskInventoryOffered,
        TaskInventoryAccepted,
        TaskInventoryDeclined,
        SessionSend,
        BusyAutoResponse,
        GroupNotice,
        GroupNoticeInventoryAccepted,
        GroupNoticeInventoryDeclined,
        FriendshipOffered,
        RequestTeleport,
        StartTyping,
        StopTyping,
        RequestLure,
        MessageFromObject
    }

    public enum InstantMessageOnline
    {
        Online,
        Offline
    }

    public partial class AgentManager : StandInManager
    {
        private readonly GridClient _client;

        internal AgentManager(GridClient client) : base(client)
        {
            _client = client;
        }

        public event EventHandler<EventArgs> MuteListUpdated;

        /// <summary>
        /// The agent's mute list as the grid last sent it.
        /// </summary>
        public LockingDictionary<string, MuteEntry> MuteList { get; } = new();

        public void RequestMuteList()
        {
            Reply(() =>
            {
                MuteList.Clear();
                foreach (var mute in Agent.Mutes)
                    MuteList[$"{mute.ID}|{mute.Name}"] = new MuteEntry
                        { ID = UUID.Parse(mute.ID), Name = mute.Name, Type = mute.Type, Flags = mute.Flags };
                MuteListUpdated?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Says a message on a channel where the agent stands; the grid keeps what was said.
        /// </summary>
        public void Chat(string message, int channel, ChatType type)
        {
            if (!_client.Network.Connected) return;
            _client.Network.Grid.World.Say(new WorldChat
            {
                From = AgentID, FromName = Name, Region = Agent.Region, Channel = channel, Message = message,
                Type = type, Position = SimPosition, Time = DateTime.UtcNow
            });
        }

        public UUID AgentID => Agent?.Key ?? UUID.Zero;
        public string Name => Agent is null ? string.Empty : $"{Agent.FirstName} {Agent.LastName}";
        public string FirstName => Agent?.FirstName ?? string.Empty;
        public string LastName => Agent?.LastName ?? string.Empty;
        public Vector3 SimPosition => Agent?.Position ?? Vector3.Zero;

        /// <summary>
        /// Sends an instant message through the grid, which keeps it for the recipient. Accepting
        /// the attachment of the group notice in the session puts a copy of it in the folder that
        /// the binary bucket names.
        /// </summary>
        public void InstantMessage(string fromName, UUID target, string message, UUID imSessionID,
            InstantMessageDialog dialog, InstantMessageOnline offline, Vector3 position, UUID regionID,
            byte[] binaryBucket)
        {
            if (!_client.Network.Connected) return;
            _client.Network.Grid.World.Deliver(new WorldMessage
            {
                From = AgentID, FromName = fromName, To = target, Message = message, Session = imSessionID,
                Dialog = dialog, Time = DateTime.UtcNow
            });
            if (dialog != InstantMessageDialog.GroupNoticeInventoryAccepted) return;
            lock (World)
                if (World.Groups.SelectMany(group => group.Notices).FirstOrDefault(notice => notice.Key == imSessionID)
                        ?.Attachment?.Copy(new UUID(binaryBucket, 0).ToString()) is { } item)
                {
                    Agent.Inventory.Add(item);
                    _client.Inventory.Store.Added(item);
                }
        }
    }
}
