using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Grid;

// pending: owned by issue 7
public static partial class Inventory
{
    /// <summary>
    /// The permissions as text, as <see cref="PermissionsSerializer.PermissionsToString" /> writes them.
    /// </summary>
    public static string WasPermissionsToString(Permissions permissions)
    {
        return PermissionsSerializer.PermissionsToString(permissions);
    }
}
