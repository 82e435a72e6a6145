// Part of the stand-in for the OpenMetaverse library: the alerts the grid shows the agent.
namespace OpenMetaverse
{
    public partial class AgentManager
    {
        /// <summary>
        /// The grid shows the agent an alert.
        /// </summary>
        internal void Alert(string message)
        {
            if (!_client.Network.Connected) return;
            System.Threading.Tasks.Task.Run(() => AlertMessage?.Invoke(this, new AlertMessageEventArgs(message)));
        }
    }
}
