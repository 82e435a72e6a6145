// Part of the stand-in for the OpenMetaverse library: the agent's answers to instant messages: a
// plain message back, and the answer to a teleport offered to it.
using System;
using System.Linq;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class AgentManager
    {
        public void InstantMessage(UUID target, string message)
        {
            InstantMessage(Name, target, message, UUID.Combine(AgentID, target), InstantMessageDialog.MessageFromAgent,
                InstantMessageOnline.Online, SimPosition, UUID.Zero, Utils.EmptyBytes);
        }

        /// <summary>
        /// Answers a teleport offered in the session: accepted, the agent goes where the offering
        /// agent stands; either way the offer is gone.
        /// </summary>
        public void TeleportLureRespond(UUID requesterID, UUID sessionID, bool accept)
        {
            if (!_client.Network.Connected) return;
            WorldAgent sender;
            lock (World)
            {
                var lure = World.Messages.LastOrDefault(message => message.To == AgentID &&
                    message.From == requesterID && message.Session == sessionID &&
                    message.Dialog == InstantMessageDialog.RequestTeleport);
                if (lure is null) return;
                World.Messages.Remove(lure);
                sender = World.FindAgent(requesterID);
            }

            if (accept && sender is not null && World.FindRegion(sender.Region ?? sender.Home) is { } region)
                Arrive(region, sender.Position, Vector3.Zero);
        }
    }
}
