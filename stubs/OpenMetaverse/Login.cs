// Part of the stand-in for the OpenMetaverse library: what the grid answered the last login.
namespace OpenMetaverse
{
    public partial class LoginResponseData
    {
        public string Message;
        public string AccountType;
        public UUID AgentID;
        public string FirstName;
        public string LastName;
        public string AgentAccessMax;
    }

    public partial class NetworkManager
    {
        /// <summary>
        /// The grid's answer to the login of the agent now logged in; null while logged out.
        /// </summary>
        public LoginResponseData LoginResponseData => Connected && Agent is { } agent
            ? new LoginResponseData
            {
                Message = LoginMessage, AccountType = "Base", AgentID = agent.Key, FirstName = agent.FirstName,
                LastName = agent.LastName, AgentAccessMax = agent.Access
            }
            : null;
    }
}
