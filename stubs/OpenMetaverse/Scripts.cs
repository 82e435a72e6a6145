// Part of the stand-in for the OpenMetaverse library: the agent's answers to scripts that ask for
// permissions, kept in the stand-in grid's world.
using System;
using System.Collections.Generic;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    /// <summary>
    /// What a script may be granted, by the grid's scripting constants.
    /// </summary>
    [Flags]
    public enum ScriptPermission
    {
        None = 0,
        Debit = 1 << 1,
        TakeControls = 1 << 2,
        RemapControls = 1 << 3,
        TriggerAnimation = 1 << 4,
        Attach = 1 << 5,
        ReleaseOwnership = 1 << 6,
        ChangeLinks = 1 << 7,
        ChangeJoints = 1 << 8,
        ChangePermissions = 1 << 9,
        TrackCamera = 1 << 10,
        ControlCamera = 1 << 11,
        Teleport = 1 << 12
    }

    public partial class AgentManager
    {
        /// <summary>
        /// Grants the script (an item inside the task) the permissions; None refuses them all.
        /// </summary>
        public void ScriptQuestionReply(Simulator simulator, UUID itemID, UUID taskID, ScriptPermission permissions)
        {
            if (!_client.Network.Connected) return;
            lock (World) World.ScriptPermissions[(taskID, itemID)] = permissions;
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public partial class World
    {
        /// <summary>
        /// The permissions the agent granted to scripts, by task and item.
        /// </summary>
        public Dictionary<(UUID Task, UUID Item), ScriptPermission> ScriptPermissions { get; } = new();
    }
}
