using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenMetaverse;

namespace Corrade.Grid;

public static partial class Resolvers
{
    /// <summary>
    /// Finds a role of the group by its name, case-insensitively; the Everyone role has key zero.
    /// </summary>
    public static async Task<(bool, UUID)> RoleNameToUUID(this Corrade corrade, string roleName, UUID groupUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (succeeded, roles) = await Services.GetGroupRoles(corrade, groupUUID, millisecondsTimeout,
            cancellationToken);
        if (!succeeded) return (false, UUID.Zero);
        var role = roles.Values.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, roleName, StringComparison.OrdinalIgnoreCase));
        return role is null ? (false, UUID.Zero) : (true, role.ID);
    }

    public static async Task<(bool, string)> RoleUUIDToName(this Corrade corrade, UUID roleUUID, UUID groupUUID,
        int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var (succeeded, roles) = await Services.GetGroupRoles(corrade, groupUUID, millisecondsTimeout,
            cancellationToken);
        return succeeded && roles.TryGetValue(roleUUID, out var role) ? (true, role.Name) : (false, null);
    }
}
