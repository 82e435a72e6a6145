// Part of the stand-in for the OpenMetaverse library: instant messages that reach the agent.
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class AgentManager
    {
        /// <summary>
        /// Brings a message to the agent it is for, when that agent is logged in to the grid.
        /// </summary>
        internal static void Receive(StandInGrid grid, WorldMessage message)
        {
            if (grid.TryGetClient(message.To, out var client)) client.Self.Receive(message);
        }

        private void Receive(WorldMessage message)
        {
            Raise(() => IM?.Invoke(this, new InstantMessageEventArgs(new InstantMessage
            {
                FromAgentID = message.From, FromAgentName = message.FromName, ToAgentID = message.To,
                Message = message.Message, IMSessionID = message.Session, Dialog = message.Dialog,
                Timestamp = message.Time, RegionID = _client.Network.CurrentSim.RegionID,
                Offline = InstantMessageOnline.Online, BinaryBucket = Utils.EmptyBytes
            }, _client.Network.CurrentSim)));
        }
    }
}
