using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Commands;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Grid;

/// <summary>
/// The role arguments of the group commands.
/// </summary>
public static partial class Helpers
{
    /// <summary>
    /// The role keyed or named by "role".
    /// </summary>
    public static async Task<UUID> ResolveRole(this ScriptInput args, Corrade corrade, UUID groupUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (!args.GetAs("role", out string role)) throw new CommandException(Error.NoRoleNameSpecified);
        if (UUID.TryParse(role, out var roleUUID)) return roleUUID;
        var (found, resolvedUUID) =
            await Resolvers.RoleNameToUUID(corrade, role, groupUUID, millisecondsTimeout, cancellationToken);
        return found ? resolvedUUID : throw new CommandException(Error.RoleNotFound);
    }

    /// <summary>
    /// The roles keyed or named by the list "roles"; names that no role has are left out.
    /// </summary>
    public static async Task<IEnumerable<UUID>> ResolveRoles(this ScriptInput args, Corrade corrade,
        UUID groupUUID, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var roles = new List<UUID>();
        if (!args.GetAs("roles", out CSV names)) return roles;
        foreach (var role in names)
        {
            if (UUID.TryParse(role, out var roleUUID))
            {
                roles.Add(roleUUID);
                continue;
            }

            var (found, resolvedUUID) =
                await Resolvers.RoleNameToUUID(corrade, role, groupUUID, millisecondsTimeout, cancellationToken);
            if (found) roles.Add(resolvedUUID);
        }

        return roles;
    }
}
