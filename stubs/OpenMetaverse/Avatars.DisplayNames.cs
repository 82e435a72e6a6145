// Part of the stand-in for the OpenMetaverse library: the grid telling the agent that an avatar
// changed its display name.
using System;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class DisplayNameUpdateEventArgs(string oldDisplayName, AgentDisplayName displayName) : EventArgs
    {
        public string OldDisplayName { get; } = oldDisplayName;
        public AgentDisplayName DisplayName { get; } = displayName;
    }

    public partial class AvatarManager
    {
        public event EventHandler<DisplayNameUpdateEventArgs> DisplayNameUpdate;

        internal void DisplayNameChanged(string oldDisplayName, WorldAgent agent)
        {
            Reply(() => DisplayNameUpdate?.Invoke(this,
                new DisplayNameUpdateEventArgs(oldDisplayName, World.DisplayName(agent))));
        }
    }
}
