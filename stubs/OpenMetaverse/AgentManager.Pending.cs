// Part of the stand-in for the OpenMetaverse library: the agent's balance.
// pending: owned by issue 5 (pay and balance)
namespace OpenMetaverse
{
    public partial class AgentManager
    {
        public int Balance => 0;
    }
}
