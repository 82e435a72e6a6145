using System.Threading;
using System.Threading.Tasks;
using Corrade.Commands;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Grid;

/// <summary>
/// The arguments most commands share: the group to act on and the agent to act on.
/// </summary>
public static partial class Helpers
{
    /// <summary>
    /// The group named or keyed by "target", else the configured group the command came from.
    /// </summary>
    public static async Task<UUID> ResolveTargetGroup(this ScriptInput args, Corrade corrade,
        CorradeConfiguration.Group group, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (!args.GetAs("target", out string target)) target = group.Name;
        if (UUID.TryParse(target, out var groupUUID)) return groupUUID;
        var (found, resolvedUUID, _) =
            await Resolvers.GroupNameToUUID(corrade, target, millisecondsTimeout, cancellationToken);
        return found ? resolvedUUID : throw new CommandException(Error.GroupNotFound);
    }

    /// <summary>
    /// The agent keyed by "agent", else named by "firstname" and "lastname".
    /// </summary>
    public static async Task<UUID> ResolveAgentUUID(this ScriptInput args, Corrade corrade,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (args.GetAs("agent", out UUID agentUUID)) return agentUUID;
        if (!args.GetAs("firstname", out string firstName) || !args.GetAs("lastname", out string lastName))
            throw new CommandException(Error.AgentNotFound);
        var (found, resolvedUUID) =
            await Resolvers.AgentNameToUUID(corrade, firstName, lastName, millisecondsTimeout, cancellationToken);
        return found ? resolvedUUID : throw new CommandException(Error.AgentNotFound);
    }
}
