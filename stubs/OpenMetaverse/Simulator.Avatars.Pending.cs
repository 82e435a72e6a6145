// Part of the stand-in for the OpenMetaverse library: where the avatars in a region stand.
// pending: owned by issue 9
using System.Linq;

namespace OpenMetaverse
{
    public partial class Simulator
    {
        /// <summary>
        /// Where the avatars in the region stand.
        /// </summary>
        public LockingDictionary<UUID, Vector3> AvatarPositions
        {
            get
            {
                var positions = new LockingDictionary<UUID, Vector3>();
                lock (World)
                    foreach (var agent in World.Agents.Where(agent => World.IsOnline(agent) && agent.Region == Name))
                        positions[agent.Key] = agent.Position;
                return positions;
            }
        }
    }
}
