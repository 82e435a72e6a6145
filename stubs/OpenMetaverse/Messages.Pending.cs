// Part of the stand-in for the OpenMetaverse library: instant messages that reach the agent.
// pending: owned by issue 14 (incoming IMs)
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using OpenMetaverse.StandIn;
using OpenMetaverse.Types;

namespace OpenMetaverse
{
    public partial class AgentManager
    {
        private static readonly ConcurrentDictionary<AgentManager, bool> Listening = new();
        private EventHandler<InstantMessageEventArgs> _im;

        /// <summary>
        /// Raised for each instant message the grid brings the agent.
        /// </summary>
        public event EventHandler<InstantMessageEventArgs> IM
        {
            add
            {
                _im += value;
                Listening[this] = true;
            }
            remove => _im -= value;
        }

        /// <summary>
        /// Brings a message to the agents logged in to the grid that it is for.
        /// </summary>
        internal static void Receive(StandInGrid grid, WorldMessage message)
        {
            foreach (var manager in Listening.Keys)
            {
                var network = manager.Client.Network;
                if (!network.Connected || network.Grid != grid || manager.AgentID != message.To) continue;
                var im = new InstantMessage
                {
                    FromAgentID = message.From, FromAgentName = message.FromName, ToAgentID = message.To,
                    Message = message.Message, IMSessionID = message.Session, Dialog = message.Dialog,
                    Timestamp = message.Time, RegionID = network.CurrentSim.RegionID, Offline = InstantMessageOnline.Online,
                    BinaryBucket = Utils.EmptyBytes
                };
                Task.Run(() => manager._im?.Invoke(manager, new InstantMessageEventArgs(im, network.CurrentSim)));
            }
        }
    }
}
