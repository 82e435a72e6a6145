// pending: owned by issue 5 (Helpers.IsSecondLife, Helpers.ResolveAvatarList and ResolvedAgent)
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Grid;

/// <summary>
/// An agent given by key or name, resolved, with the input that named it.
/// </summary>
public class ResolvedAgent
{
    public UUID AgentID;
    public string FirstName;
    public string LastName;
    public string Input;
}

public static partial class Helpers
{
    /// <summary>
    /// Whether the grid is Second Life; the stand-in grid on this machine is not.
    /// </summary>
    public static bool IsSecondLife(this GridClient client)
    {
        return false;
    }

    /// <summary>
    /// The agents of the "avatars" list, each a key or a full name; the inputs that name no agent
    /// are returned apart.
    /// </summary>
    public static async Task<(List<ResolvedAgent>, HashSet<string>)> ResolveAvatarList(ScriptInput args,
        Corrade corrade, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var resolved = new List<ResolvedAgent>();
        var rejected = new HashSet<string>();
        if (!args.GetAs("avatars", out CSV avatars)) return (resolved, rejected);
        foreach (var input in avatars)
        {
            var agent = new ResolvedAgent { Input = input };
            if (UUID.TryParse(input, out agent.AgentID))
            {
                var (named, name) = await corrade.AgentUUIDToName(agent.AgentID, millisecondsTimeout,
                    cancellationToken);
                if (named && name.TryGetFullName(out var fullName))
                    (agent.FirstName, agent.LastName) = fullName;
                else agent.AgentID = UUID.Zero;
            }
            else if (input.TryGetFullName(out var fullName))
            {
                (agent.FirstName, agent.LastName) = fullName;
                (_, agent.AgentID) = await corrade.AgentNameToUUID(agent.FirstName, agent.LastName,
                    millisecondsTimeout, cancellationToken);
            }

            if (agent.AgentID == UUID.Zero) rejected.Add(input);
            else resolved.Add(agent);
        }

        return (resolved, rejected);
    }
}
