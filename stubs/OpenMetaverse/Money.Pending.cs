// Part of the stand-in for the OpenMetaverse library: the agent's money balance.
// pending: owned by the issue of the agent's own commands (pay)
namespace OpenMetaverse
{
    public partial class AgentManager
    {
        /// <summary>
        /// The agent's balance as the grid last sent it.
        /// </summary>
        public int Balance { get; internal set; }
    }
}
