using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Grid;

/// <summary>
/// Finding and changing the objects named by a command.
/// </summary>
public static partial class Helpers
{
    /// <summary>
    /// The objects named or keyed by the CSV "item" within "range" (else the camera's far
    /// distance), and the names of those not found.
    /// </summary>
    public static async Task<(IEnumerable<Primitive> found, IEnumerable<string> unknown)> FindObjects(
        ScriptInput args, Corrade corrade, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (!args.GetAs("range", out float range)) range = corrade.Self.Movement.Camera.Far;
        if (!args.GetAs("item", out CSV items)) items = new CSV();
        var found = new List<Primitive>();
        var unknown = new List<string>();
        foreach (var item in items)
        {
            var (success, primitive) =
                await Services.FindObject(corrade, item, range, millisecondsTimeout, cancellationToken);
            if (success) found.Add(primitive);
            else if (!unknown.Contains(item)) unknown.Add(item);
        }

        return (found, unknown);
    }

    /// <summary>
    /// Sets the owner, group, everyone and next owner masks of primitives to those given: the
    /// permissions given are granted and the others taken away.
    /// </summary>
    public static void SetPrimitivePermissions(this Corrade corrade, Simulator simulator, List<uint> localIDs,
        Permissions permissions)
    {
        foreach (var (who, mask) in new[]
                 {
                     (PermissionWho.Owner, permissions.OwnerMask), (PermissionWho.Group, permissions.GroupMask),
                     (PermissionWho.Everyone, permissions.EveryoneMask),
                     (PermissionWho.NextOwner, permissions.NextOwnerMask)
                 })
        {
            corrade.Objects.SetPermissions(simulator, localIDs, who, mask, true);
            corrade.Objects.SetPermissions(simulator, localIDs, who, PermissionMask.All & ~mask, false);
        }
    }
}
