// Part of the stand-in for the OpenMetaverse library: the grid-side happenings that bring incoming
// communication to the agent: an instant message of any dialog kind from an avatar or an object
// ("im"), chat said in a region ("chat"), and what was said on a channel ("heard").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class AgentManager
    {
        public event EventHandler<ChatEventArgs> ChatFromSimulator;

        /// <summary>
        /// Brings an instant message, as the grid built it, to the agent.
        /// </summary>
        internal void Receive(InstantMessage im)
        {
            im.RegionID = _client.Network.CurrentSim.RegionID;
            Raise(() => IM?.Invoke(this, new InstantMessageEventArgs(im, _client.Network.CurrentSim)));
        }

        /// <summary>
        /// Brings chat heard in the agent's region to the agent.
        /// </summary>
        internal void Hear(string message, ChatType type, ChatSourceType source, string fromName, UUID sourceID,
            UUID ownerID, Vector3 position)
        {
            Raise(() => ChatFromSimulator?.Invoke(this, new ChatEventArgs(_client.Network.CurrentSim, message,
                ChatAudible.Fully, type, source, fromName, sourceID, ownerID, position)));
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class StandInGrid
    {
        /// <summary>
        /// The clients logged in to the grid, with their agents.
        /// </summary>
        internal IEnumerable<GridClient> LoggedIn()
        {
            return _clients.Keys.Select(key => TryGetClient(key, out var client) ? client : null)
                .Where(client => client is not null).ToList();
        }
    }

    internal static class ChatHappenings
    {
        [ModuleInitializer]
        internal static void Register()
        {
            StandInGrid.Happenings["im"] = IM;
            StandInGrid.Happenings["chat"] = Chat;
            StandInGrid.Happenings["heard"] = Heard;
        }

        /// <summary>
        /// Who speaks: an agent (key or "First Last"), else an object of a region (key or name).
        /// </summary>
        private static (WorldAgent Agent, WorldRegion Region, WorldObject Object) Speaker(StandInGrid grid,
            IDictionary<string, string> form)
        {
            if (!form.TryGetValue("from", out var from)) throw new ArgumentException("No from given.");
            var names = from.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if ((UUID.TryParse(from, out var key) ? grid.World.FindAgent(key)
                    : names.Length == 2 ? grid.World.FindAgent(names[0], names[1]) : null) is { } agent)
                return (agent, grid.World.FindRegion(agent.Region ?? agent.Home), null);
            foreach (var region in grid.World.Regions)
                if (region.Objects.FirstOrDefault(o => UUID.TryParse(from, out var id)
                        ? o.Key == id
                        : string.Equals(o.Name, from, StringComparison.OrdinalIgnoreCase)) is { } found)
                    return (null, region, found);
            throw new ArgumentException($"No agent or object {from} in the world.");
        }

        private static WorldGroup GroupOf(StandInGrid grid, IDictionary<string, string> form)
        {
            if (!form.TryGetValue("group", out var name)) throw new ArgumentException("No group given.");
            return (UUID.TryParse(name, out var key)
                       ? grid.World.FindGroup(key)
                       : grid.World.Groups.FirstOrDefault(group =>
                           string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase))) ??
                   throw new ArgumentException($"No group {name} in the world.");
        }

        private static T Parse<T>(IDictionary<string, string> form, string field, T otherwise) where T : struct, Enum
        {
            if (!form.TryGetValue(field, out var value)) return otherwise;
            return Enum.TryParse<T>(value, true, out var parsed)
                ? parsed
                : throw new ArgumentException($"No {typeof(T).Name} {value}.");
        }

        /// <summary>
        /// "im": "from" sends "message" to "to" (else to every agent logged in), as the "dialog" kind
        /// (MessageFromAgent from an agent, MessageFromObject from an object), in "session". A group
        /// invitation comes from "group" and invites into its Everyone role; a group notice is kept
        /// in "group" with "message" as "subject|body" and "item" (of "type") as its attachment; a
        /// group chat message (SessionSend) is in the session of "group"; an inventory offer gives the
        /// item "item" of "type". Replies with the session.
        /// </summary>
        private static string IM(StandInGrid grid, IDictionary<string, string> form)
        {
            var (agent, region, thing) = Speaker(grid, form);
            var fromKey = agent?.Key ?? thing.OwnerKey;
            var fromName = agent is null ? thing.Name : $"{agent.FirstName} {agent.LastName}";
            var dialog = Parse(form, "dialog",
                agent is null ? InstantMessageDialog.MessageFromObject : InstantMessageDialog.MessageFromAgent);
            var message = form.TryGetValue("message", out var text) ? text : string.Empty;
            List<WorldAgent> to = form.ContainsKey("to")
                ? [grid.AgentOf(form, "to")]
                : grid.LoggedIn().Select(client => client.Network.Agent).ToList();
            UUID? session = form.TryGetValue("session", out var given) ? UUID.Parse(given) : (UUID?)null;
            var bucket = Array.Empty<byte>();
            switch (dialog)
            {
                case InstantMessageDialog.GroupInvitation:
                {
                    var group = GroupOf(grid, form);
                    foreach (var invited in to.Where(invited => group.Member(invited.Key) is null))
                        if (group.Invites.All(invite => invite.Key != invited.Key))
                            group.Invites.Add(new WorldInvite { ID = invited.ID, Role = UUID.Zero.ToString() });
                    fromKey = group.Key;
                    break;
                }
                case InstantMessageDialog.GroupNotice:
                {
                    var group = GroupOf(grid, form);
                    var parts = message.Split('|', 2);
                    var notice = new WorldNotice
                    {
                        ID = UUID.Random().ToString(), From = agent?.ID ?? thing.ID, Subject = parts[0],
                        Message = parts.ElementAtOrDefault(1) ?? string.Empty, Time = DateTime.UtcNow,
                        Attachment = form.TryGetValue("item", out var attached)
                            ? new WorldInventory
                            {
                                ID = UUID.Random().ToString(), Name = attached, Description = string.Empty,
                                Type = Parse(form, "type", AssetType.Notecard), Creator = agent?.ID ?? thing.ID
                            }
                            : null
                    };
                    group.Notices.Add(notice);
                    bucket = notice.Bucket(group.Key);
                    session ??= notice.Key;
                    break;
                }
                case InstantMessageDialog.SessionSend when form.ContainsKey("group"):
                    session ??= GroupOf(grid, form).Key;
                    break;
                case InstantMessageDialog.SessionSend: // a conference's message carries its name
                    bucket = Encoding.UTF8.GetBytes(grid.World.Sessions.FirstOrDefault(s => s.ID == session)?.Name ?? fromName);
                    break;
                case InstantMessageDialog.InventoryOffered when agent is not null:
                    foreach (var client in to.Select(receiver => grid.TryGetClient(receiver.Key, out var c) ? c : null)
                                 .Where(client => client is not null))
                        client.Inventory.Offer(agent, new WorldInventory
                        {
                            ID = UUID.Random().ToString(),
                            Name = form.TryGetValue("item", out var item) ? item : message,
                            Description = string.Empty, Type = Parse(form, "type", AssetType.Object),
                            Creator = agent.ID
                        });
                    return string.Empty;
                case InstantMessageDialog.FriendshipOffered when agent is not null:
                    foreach (var offered in to.Where(offered => offered.Friends.All(f => f.Key != agent.Key)))
                    {
                        var offer = grid.World.FriendOffers.FirstOrDefault(o => o.From == agent.Key && o.To == offered.Key);
                        if (offer is null)
                            grid.World.FriendOffers.Add(offer = new WorldFriendOffer
                                { From = agent.Key, To = offered.Key, Session = session ?? UUID.Random() });
                        session ??= offer.Session;
                        if (grid.TryGetClient(offered.Key, out var client)) client.Friends.Offered(offer, fromName);
                    }

                    break;
            }

            foreach (var receiver in to)
            {
                var im = new InstantMessage
                {
                    FromAgentID = fromKey, FromAgentName = fromName, ToAgentID = receiver.Key, Message = message,
                    IMSessionID = session ?? (agent is null ? thing.Key : UUID.Combine(fromKey, receiver.Key)),
                    Dialog = dialog, GroupIM = form.ContainsKey("group"), Timestamp = DateTime.UtcNow,
                    Position = agent?.Position ?? thing.Position, Offline = InstantMessageOnline.Online,
                    BinaryBucket = bucket
                };
                grid.World.Deliver(new WorldMessage
                {
                    From = im.FromAgentID, FromName = fromName, To = receiver.Key, Message = message,
                    Session = im.IMSessionID, Dialog = dialog, Time = im.Timestamp
                });
                session ??= im.IMSessionID;
                if (grid.TryGetClient(receiver.Key, out var client)) client.Self.Receive(im);
            }

            return (session ?? UUID.Zero).ToString();
        }

        /// <summary>
        /// "chat": "from" (an agent, or an object owned by its owner or "owner") says "message" on
        /// "channel" (0) as "type" (a ChatType; Normal). The agents logged in to the speaker's region
        /// hear chat on channel 0 and the debug channel; an owner-say reaches only the owner, a
        /// RegionSayTo only the agent "to". Replies with how many agents heard it.
        /// </summary>
        private static string Chat(StandInGrid grid, IDictionary<string, string> form)
        {
            var (agent, region, thing) = Speaker(grid, form);
            var type = Parse(form, "type", ChatType.Normal);
            var channel = form.TryGetValue("channel", out var number) ? int.Parse(number) : 0;
            var message = form.TryGetValue("message", out var text) ? text : string.Empty;
            var owner = agent?.Key ?? (form.ContainsKey("owner") ? grid.AgentOf(form, "owner").Key : thing.OwnerKey);
            var chat = new WorldChat
            {
                From = agent?.Key ?? thing.Key, FromName = agent is null ? thing.Name : $"{agent.FirstName} {agent.LastName}",
                Region = region?.Name, Channel = channel, Message = message, Type = type,
                Position = agent?.Position ?? thing.Position, Time = DateTime.UtcNow
            };
            grid.World.Say(chat);
            var target = type == ChatType.RegionSayTo ? grid.AgentOf(form, "to").Key : UUID.Zero;
            var hearers = grid.LoggedIn().Where(client =>
                client.Network.Agent.Key != chat.From && (chat.Region is null ||
                string.Equals(client.Network.Agent.Region, chat.Region, StringComparison.OrdinalIgnoreCase)) &&
                type switch
                {
                    ChatType.OwnerSay => client.Network.Agent.Key == owner,
                    ChatType.RegionSayTo => client.Network.Agent.Key == target,
                    _ => channel is 0 or int.MaxValue
                }).ToList();
            foreach (var client in hearers)
                client.Self.Hear(message, type, agent is null ? ChatSourceType.Object : ChatSourceType.Agent,
                    chat.FromName, chat.From, owner, chat.Position);
            return hearers.Count.ToString();
        }

        /// <summary>
        /// "heard": what was last said on "channel" (0), by "from" when given (an agent's or object's
        /// key or name); empty when nothing was.
        /// </summary>
        private static string Heard(StandInGrid grid, IDictionary<string, string> form)
        {
            var channel = form.TryGetValue("channel", out var number) ? int.Parse(number) : 0;
            var from = form.TryGetValue("from", out var name) ? name : null;
            return grid.World.Chat.LastOrDefault(chat => chat.Channel == channel && (from is null ||
                string.Equals(chat.FromName, from, StringComparison.OrdinalIgnoreCase) ||
                UUID.TryParse(from, out var key) && chat.From == key))?.Message ?? string.Empty;
        }
    }
}
