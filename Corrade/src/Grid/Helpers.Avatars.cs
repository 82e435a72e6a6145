using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Commands;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Helpers
{
    /// <summary>
    /// Whether the client logged in to Second Life, told by the host of its login URI.
    /// </summary>
    public static bool IsSecondLife(this GridClient client)
    {
        return Uri.TryCreate(client.Network.LoginURI, UriKind.Absolute, out var uri) &&
               (uri.Host.EndsWith(".lindenlab.com", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith(".secondlife.com", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The agents of the "avatars" list, each a key or a full name; the entries the grid does not
    /// know come back as written.
    /// </summary>
    public static async Task<(List<ResolvedAgent> agents, HashSet<string> missing)> ResolveAvatarList(
        this ScriptInput args, Corrade corrade, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (!args.GetAs("avatars", out CSV avatars)) throw new CommandException(Error.NoAvatarsProvided);
        var agents = new List<ResolvedAgent>();
        var missing = new HashSet<string>();
        foreach (var avatar in avatars.Where(avatar => !string.IsNullOrWhiteSpace(avatar)).Distinct())
        {
            var agent = new ResolvedAgent { Input = avatar };
            if (UUID.TryParse(avatar, out var agentUUID))
            {
                var (named, name) =
                    await Resolvers.AgentUUIDToName(corrade, agentUUID, millisecondsTimeout, cancellationToken);
                if (named && name.TryGetFullName(out var fullName))
                    (agent.AgentID, agent.FirstName, agent.LastName) = (agentUUID, fullName.FirstName, fullName.LastName);
            }
            else if (avatar.TryGetFullName(out var fullName))
            {
                var (found, foundUUID) = await Resolvers.AgentNameToUUID(corrade, fullName.FirstName,
                    fullName.LastName, millisecondsTimeout, cancellationToken);
                if (found)
                    (agent.AgentID, agent.FirstName, agent.LastName) = (foundUUID, fullName.FirstName, fullName.LastName);
            }

            if (agent.AgentID == UUID.Zero) missing.Add(avatar);
            else agents.Add(agent);
        }

        return (agents, missing);
    }
}
