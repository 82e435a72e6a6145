using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using OpenMetaverse;

// pending: owned by issue 5 (ResolveAvatarList and ResolvedAgent)
namespace Corrade
{
    /// <summary>
    /// An agent named in a command's list, with its key and full name.
    /// </summary>
    public class ResolvedAgent
    {
        public UUID AgentID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Input { get; set; }
    }
}

namespace Corrade.Grid
{
    public static partial class Helpers
    {
        /// <summary>
        /// The agents of the "avatars" list, each a key or a full name, and the entries that name
        /// no agent.
        /// </summary>
        public static async Task<(List<ResolvedAgent> agents, HashSet<string> missing)> ResolveAvatarList(
            this ScriptInput args, Corrade corrade, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            var agents = new List<ResolvedAgent>();
            var missing = new HashSet<string>();
            if (!args.GetAs("avatars", out CSV avatars)) return (agents, missing);
            foreach (var avatar in avatars)
            {
                if (UUID.TryParse(avatar, out var agentUUID))
                {
                    var (named, name) = await Resolvers.AgentUUIDToName(corrade, agentUUID, millisecondsTimeout,
                        cancellationToken);
                    if (named && name.TryGetFullName(out var full))
                    {
                        agents.Add(new ResolvedAgent
                            { AgentID = agentUUID, FirstName = full.FirstName, LastName = full.LastName, Input = avatar });
                        continue;
                    }
                }
                else if (avatar.TryGetFullName(out var full))
                {
                    var (found, resolvedUUID) = await Resolvers.AgentNameToUUID(corrade, full.FirstName, full.LastName,
                        millisecondsTimeout, cancellationToken);
                    if (found)
                    {
                        agents.Add(new ResolvedAgent
                            { AgentID = resolvedUUID, FirstName = full.FirstName, LastName = full.LastName, Input = avatar });
                        continue;
                    }
                }

                missing.Add(avatar);
            }

            return (agents, missing);
        }
    }
}
